/*
 * Runs one shared game for the whole test process. The static constructor points HOME, the Mono
 * registry, the scan file and the HTTP proxy into a fresh temp folder before anything reads them.
 * The Form property starts Form1 on its own STA thread the first time it is read. Tests then reach
 * into the form in two ways: Ui marshals work onto that thread, while Field, SetField and Call
 * find private members by reflection. Message and WaitFor poll every 50 ms, so a test can click
 * something that shows a message box and answer the box. WebServer is a minimal HTTP/1.1 loopback
 * server: its Handler picks each reply, and its Requests list records each request line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The one running game of a test process, as Main starts it: Discoverer never releases UDP 55554,
	/// so every test that needs Form1 shares this one. The settings the stand-ins read point into a
	/// fresh folder, and web requests go to a loopback listener.
	/// </summary>
	public static class Game
	{
		/// <summary>
		/// The GUID keeps each test process in a folder of its own, so files and registry data
		/// written under it start empty.
		/// </summary>
		public static readonly string Dir = Path.Combine(Path.GetTempPath(), "yoshitest-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Its path is passed on as WLAN_SCAN. It starts empty, so no access point is in range
		/// until a test calls SetAps.
		/// </summary>
		public static readonly string ScanFile = Path.Combine(Dir, "aps.txt");
		/// <summary>
		/// Field initializers run before the static constructor body, so the port is already bound
		/// when http_proxy is set from Web.Url.
		/// </summary>
		public static readonly WebServer Web = new WebServer();
		/// <summary>
		/// Set only from the Shown handler, once the form's message loop is running.
		/// </summary>
		static FeedingYoshi.Form1 form;
		/// <summary>
		/// Set when Form1 throws or fails to show within 60 s. After that, every read of Form
		/// throws.
		/// </summary>
		static Exception startError;

		/// <summary>
		/// Runs once, before the first use of any member of Game, so the environment is in place
		/// before Form1 is created.
		/// </summary>
		static Game()
		{
			Directory.CreateDirectory(Path.Combine(Dir, "home"));
			File.WriteAllText(ScanFile, "");
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
			Environment.SetEnvironmentVariable("HOME", Path.Combine(Dir, "home"));
			Environment.SetEnvironmentVariable("WLAN_SCAN", ScanFile);
			Environment.SetEnvironmentVariable("WLAN_MAC", "0a1b2c3d4e5f");
			Environment.SetEnvironmentVariable("DEVICE_ID", "TESTDEVICE0001");
			// Setting it to null removes any value inherited from the calling shell.
			Environment.SetEnvironmentVariable("WLAN_INTERFACE", null);
			Environment.SetEnvironmentVariable("http_proxy", Web.Url);
			Environment.CurrentDirectory = Dir;
		}

		/// <summary>
		/// The body is empty, but calling it still runs the static constructor first. Tests that
		/// need only the environment and Web get them this way without starting Form1.
		/// </summary>
		public static void Init()
		{
		}

		public static void SetAps(params string[] lines)
		{
			// Replaces the whole file, so an access point left out of lines drops out of range at
			// the next scan.
			File.WriteAllLines(ScanFile, lines);
		}

		public static FeedingYoshi.Form1 Form
		{
			get
			{
				// ScanFile is a readonly string shared by all callers, so at most one caller runs
				// Start. The others wait, then find form or startError already set.
				lock (ScanFile)
				{
					if (form == null && startError == null)
						Start();
				}
				// Checked outside the lock, so an exception raised on the form thread after the
				// form was shown also makes every later read throw.
				if (startError != null)
					throw new Exception("Form1 did not start", startError);
				return form;
			}
		}

		static void Start()
		{
			// Sets reginfo to 1 under Software\FeedingYoshi, in the registry that
			// MONO_REGISTRY_PATH redirects, before Form1 is created.
			Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\FeedingYoshi");
			rk.SetValue("reginfo", 1);
			rk.Close();
			ManualResetEvent shown = new ManualResetEvent(false);
			// Application.Run keeps this thread in a message loop for the rest of the process.
			// Every Invoke in the tests lands here.
			Thread t = new Thread(delegate()
			{
				try
				{
					FeedingYoshi.Form1 f = new FeedingYoshi.Form1();
					// form is published only when Shown fires, so no reader gets a form whose
					// handle or loop is not yet up.
					f.Shown += delegate { form = f; shown.Set(); };
					Application.Run(f);
				}
				catch (Exception ex)
				{
					startError = ex;
					shown.Set();
				}
			});
			// Windows Forms needs a single-threaded apartment for its UI thread.
			t.SetApartmentState(ApartmentState.STA);
			// A background thread, so the endless message loop does not keep the test process
			// alive.
			t.IsBackground = true;
			t.Start();
			// On a timeout, the TimeoutException is recorded only if the thread has not already
			// recorded its own exception.
			if (!shown.WaitOne(60000) && startError == null)
				startError = new TimeoutException("Form1 was not shown within 60 s");
		}

		public static void Ui(Action a)
		{
			// Invoke runs a on the form's thread and waits for it. An exception thrown there is
			// rethrown to the caller.
			Form.Invoke(a);
		}

		public static T Ui<T>(Func<T> f)
		{
			return (T)Form.Invoke(f);
		}

		/// <summary>
		/// FlattenHierarchy affects only public and protected static members. Private members of
		/// base types are found by the loops below, which walk BaseType themselves.
		/// </summary>
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

		/// <summary>
		/// A Type argument stands for its static members; any other object stands for its instance
		/// members.
		/// </summary>
		static Type TypeOf(object o)
		{
			return o as Type ?? o.GetType();
		}

		static object Target(object o)
		{
			return o is Type ? null : o;
		}

		/// <summary>
		/// Searches from the most derived type upward; at each level, a field wins over a property
		/// of the same name. The cast unboxes, so T must match the stored type exactly. Score, for
		/// example, must be read as long, not int. Throws MissingMemberException when no level has
		/// the name.
		/// </summary>
		public static T Field<T>(object o, string name)
		{
			for (Type t = TypeOf(o); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, All);
				if (f != null)
					return (T)f.GetValue(Target(o));
				PropertyInfo p = t.GetProperty(name, All);
				if (p != null)
					return (T)p.GetValue(Target(o), null);
			}
			throw new MissingMemberException(TypeOf(o).Name, name);
		}

		public static void SetField(object o, string name, object value)
		{
			for (Type t = TypeOf(o); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, All);
				if (f != null) { f.SetValue(Target(o), value); return; }
				PropertyInfo p = t.GetProperty(name, All);
				if (p != null) { p.SetValue(Target(o), value, null); return; }
			}
			throw new MissingMemberException(TypeOf(o).Name, name);
		}

		/// <summary>
		/// Matches methods by name and argument count only, taking the first match declared at the
		/// most derived level. DeclaringType == t keeps each level to its own methods, so an
		/// override is found before the base method it overrides. Exceptions from the callee are
		/// rethrown without the TargetInvocationException wrapper, so asserts see their real type.
		/// </summary>
		public static object Call(object o, string method, params object[] args)
		{
			for (Type t = TypeOf(o); t != null; t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(All))
				{
					if (m.Name == method && m.DeclaringType == t && m.GetParameters().Length == args.Length)
					{
						try
						{
							return m.Invoke(Target(o), args);
						}
						catch (TargetInvocationException ex)
						{
							throw ex.InnerException;
						}
					}
				}
			}
			throw new MissingMethodException(TypeOf(o).Name, method);
		}

		/// <summary>
		/// Starts a on the form's thread and returns the text of the message box it shows, closing
		/// the box with answer; null when a ends without one.
		/// </summary>
		public static string Message(Action a, DialogResult answer = DialogResult.OK)
		{
			Form f = Form;
			// BeginInvoke is used rather than Invoke because the action blocks inside the modal
			// box. Meanwhile, this thread polls for the box.
			IAsyncResult done = f.BeginInvoke(a);
			DateTime end = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < end)
			{
				Form box = MessageBoxShown();
				if (box != null)
				{
					// The text is read from the box form's private msgbox_text field.
					string text = (string)box.GetType().GetField("msgbox_text", All).GetValue(box);
					// Setting DialogResult on the box's own thread closes the modal box and lets
					// the action continue.
					box.Invoke(new MethodInvoker(delegate { box.DialogResult = answer; }));
					// Waits until the action ends or a different box replaces this one, so the
					// next poll does not see the closing box. Only the first box's text is
					// returned.
					WaitFor(() => done.IsCompleted || MessageBoxShown() != box);
					return text;
				}
				if (done.IsCompleted)
				{
					// EndInvoke rethrows any exception the action raised.
					f.EndInvoke(done);
					return null;
				}
				Thread.Sleep(50);
			}
			throw new TimeoutException("no message box and the call did not end");
		}

		static Form MessageBoxShown()
		{
			Form[] forms;
			try
			{
				// OpenForms is copied first. If it changes on another thread during the copy, null
				// is returned and the next poll tries again.
				forms = new Form[Application.OpenForms.Count];
				for (int i = 0; i < forms.Length; i++)
					forms[i] = Application.OpenForms[i];
			}
			catch (Exception)
			{
				return null;
			}
			// The box is matched by the full name of its nested type, and only a visible one
			// counts.
			foreach (Form f in forms)
				if (f != null && f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm" && f.Visible)
					return f;
			return null;
		}

		/// <summary>
		/// cond is checked before any sleep, so a condition that is already true returns at once.
		/// Otherwise it is checked every 50 ms until ms pass, about 200 checks for the default. The
		/// result is false rather than an exception, so callers wrap the call in Assert.True.
		/// </summary>
		public static bool WaitFor(Func<bool> cond, int ms = 10000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!cond())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}
	}

	/// <summary>
	/// A loopback HTTP server that the game's web requests reach as their proxy.
	/// </summary>
	public class WebServer
	{
		/// <summary>
		/// Receives method, request target and body, and returns status and body. Through the
		/// proxy, the target is the full URL, which is why tests use EndsWith and Contains. It is
		/// called on each connection's own thread, so a handler that blocks holds up only its own
		/// request.
		/// </summary>
		public Func<string, string, string, Tuple<int, string>> Handler = (m, u, b) => Tuple.Create(503, "");
		/// <summary>
		/// Holds request lines as "METHOD target", added under a lock by the serving threads.
		/// </summary>
		public readonly List<string> Requests = new List<string>();
		/// <summary>
		/// Port 0 lets the system choose a free port, which Url reads back.
		/// </summary>
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

		public WebServer()
		{
			listener.Start();
			Thread t = new Thread(Accept);
			t.IsBackground = true;
			t.Start();
		}

		public string Url
		{
			get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; }
		}

		/// <summary>
		/// Each connection gets its own background thread, so a handler that waits does not stall
		/// other requests.
		/// </summary>
		void Accept()
		{
			while (true)
			{
				TcpClient c = listener.AcceptTcpClient();
				Thread t = new Thread(() => Serve(c));
				t.IsBackground = true;
				t.Start();
			}
		}

		void Serve(TcpClient c)
		{
			try
			{
				// Any error, such as a client that drops the connection, ends only this
				// connection's thread.
				Answer(c);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reads the request line and the headers up to the blank line, keeping only Content-Length
		/// and whether Expect was sent. It then reads exactly that many body bytes and writes one
		/// reply with Connection: close before the using block closes the socket.
		/// </summary>
		void Answer(TcpClient c)
		{
			using (c)
			{
				NetworkStream s = c.GetStream();
				string[] request = ReadLine(s).Split(' ');
				int length = 0;
				bool expect = false;
				for (string h = ReadLine(s); h != ""; h = ReadLine(s))
				{
					if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(h.Substring(15).Trim());
					if (h.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
						expect = true;
				}
				if (expect)
					Write(s, "HTTP/1.1 100 Continue\r\n\r\n");
				byte[] body = new byte[length];
				for (int n = 0; n < length; )
					n += s.Read(body, n, length - n);
				lock (Requests)
					Requests.Add(request[0] + " " + request[1]);
				Tuple<int, string> r = Handler(request[0], request[1], Encoding.UTF8.GetString(body));
				byte[] answer = Encoding.UTF8.GetBytes(r.Item2);
				// Replies starting with an XML declaration, such as the SOAP upload results, are
				// sent as text/xml.
				string type = r.Item2.StartsWith("<?xml") ? "text/xml; charset=utf-8" : "text/plain";
				Write(s, "HTTP/1.1 " + r.Item1 + " X\r\nContent-Type: " + type + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
				s.Write(answer, 0, answer.Length);
			}
		}

		/// <summary>
		/// Reads one byte at a time, so no body bytes are buffered away from the later Read. CR is
		/// dropped, and reading stops at LF or at the end of the stream. A closed stream yields "",
		/// which ends the header loop.
		/// </summary>
		static string ReadLine(Stream s)
		{
			StringBuilder sb = new StringBuilder();
			for (int b = s.ReadByte(); b != -1 && b != '\n'; b = s.ReadByte())
				if (b != '\r')
					sb.Append((char)b);
			return sb.ToString();
		}

		static void Write(Stream s, string text)
		{
			byte[] b = Encoding.ASCII.GetBytes(text);
			s.Write(b, 0, b.Length);
		}
	}
}
