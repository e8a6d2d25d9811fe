using System;
using System.Collections;
using System.Windows.Forms;

namespace YoshiLib.Helpers
{
	/// <summary>
	/// Runs a delegate with arguments on the thread that owns a control. Invoke queues the call and
	/// its arguments, then Control.Invoke runs ControlInvoke on that thread, which dequeues them in
	/// first-in, first-out order. The arguments travel through the queue because the EventHandler
	/// passed to Control.Invoke can't carry them.
	/// </summary>
	public class ControlInvoker
	{
		private class MethodCall
		{
			public MethodCallInvoker invoker;
			public object[] arguments;

			public MethodCall(MethodCallInvoker invoker, object[] arguments)
			{
				this.invoker = invoker;
				this.arguments = arguments;
			}
		}

		private Control control;
		Queue argumentInvokeList = new Queue();
		
		public ControlInvoker(Control control)
		{
			this.control = control;
		}
		
		public void Invoke(MethodCallInvoker invoker, params object[] arguments)
		{
			argumentInvokeList.Enqueue(new MethodCall(invoker, arguments));
			control.Invoke(new EventHandler(ControlInvoke));
		}

		private void ControlInvoke(object sender, EventArgs e)
		{
			MethodCall methCall = (MethodCall)argumentInvokeList.Dequeue();
			methCall.invoker(methCall.arguments);
		}
	}
}
