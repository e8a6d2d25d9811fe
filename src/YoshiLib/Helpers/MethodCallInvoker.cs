/*
 * Declares a delegate type receiving all its arguments as one array.
 */
using System;

namespace YoshiLib.Helpers
{
	public delegate void MethodCallInvoker(object[] arguments);
}
