// Stand-in for Visual Studio (devenv.exe), the host of the add-in: it loads the add-in from CodePsy.dll as Visual Studio
// loads a registered one and answers its automation calls (DTE, commands, the Tools menu, documents) through one
// RealProxy over the EnvDTE interfaces. Its windows, keys and focus live on the Windows stand-in, stubs/Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Windows.Forms;

using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;

namespace VisualStudio
{
	public class Answers : Dictionary<string, Func<object[], object>>
	{
	}

	public class Automation : RealProxy
	{
		private Answers m_answers;

		private Automation(Type type, Answers answers) : base(type)
		{
			m_answers = answers;
		}

		public static T Make<T>(Answers answers)
		{
			return (T) new Automation(typeof(T), answers).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage) message;

			try
			{
				// Answers are looked up by member name alone, so any member without one fails with
				// a KeyNotFoundException passed back to the caller, unlike Visual Studio, whose
				// objects implement these members.
				return new ReturnMessage(m_answers[call.MethodName](call.Args), call.Args, call.ArgCount, call.LogicalCallContext, call);
			}
			catch(Exception e)
			{
				return new ReturnMessage(e, call);
			}
		}
	}

	public class Devenv
	{
		private delegate int WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern IntPtr CreateWindow(IntPtr parent, string className, string title, WindowProc proc);

		[DllImport("user32.dll")]
		private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

		[DllImport("user32.dll")]
		private static extern void DestroyWindow(IntPtr hwnd);

		[DllImport("user32.dll")]
		private static extern void PressKey(int virtualKey, int character);

		[DllImport("user32.dll")]
		private static extern void SetFocus(IntPtr hwnd);

		[DllImport("user32.dll")]
		private static extern void DispatchMessages();

		private const int WM_DESTROY = 0x0002;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_CHAR = 0x0102;
		private const string m_progId = "CodePsy.Connect";

		private object m_addIn;
		private Dictionary<string, string> m_commands = new Dictionary<string, string>();
		private List<string> m_tools = new List<string>();
		private Dictionary<string, IntPtr> m_editors = new Dictionary<string, IntPtr>();
		private Dictionary<IntPtr, StringBuilder> m_records = new Dictionary<IntPtr, StringBuilder>();
		private IntPtr m_main;
		private string m_active;
		private WindowProc m_editorProc;
		private _DTE m_dte;
		public vsDisplay DisplayMode = vsDisplay.vsDisplayMDITabs;

		public Devenv()
		{
			m_main = CreateWindow(IntPtr.Zero, "VisualStudio", "Visual Studio", null);
			m_editorProc = new WindowProc(EditorProc);
			CommandBar tools = Automation.Make<CommandBar>(new Answers {{"get_Controls", a => Automation.Make<CommandBarControls>(new Answers {{"get_Count", b => m_tools.Count}})}});
			// Only the Tools command bar exists here and any other name throws, unlike Visual
			// Studio, which holds many named command bars.
			m_dte = Automation.Make<_DTE>(new Answers
			{
				{"get_Commands", a => Automation.Make<Commands>(new Answers
				{
					{"AddNamedCommand", b => AddNamedCommand(((AddIn) b[0]).ProgID + "." + b[1], (string) b[2])},
					{"Item", b => Command((string) b[0])}
				})},
				{"get_CommandBars", a => Automation.Make<CommandBars>(new Answers {{"get_Item", b => (string) b[0] == "Tools" ? tools : throw new ArgumentException()}})},
				{"get_MainWindow", a => Automation.Make<Window>(new Answers {{"get_HWnd", b => m_main}})},
				{"get_ActiveDocument", a => m_active == null ? null : Automation.Make<Document>(new Answers {{"get_ActiveWindow", b => Automation.Make<Window>(new Answers {{"get_Caption", c => m_active}})}})},
				{"get_DisplayMode", a => DisplayMode}
			});
		}

		private Command AddNamedCommand(string name, string buttonText)
		{
			m_commands.Add(name, buttonText);
			return Command(name);
		}

		private Command Command(string name)
		{
			if(!m_commands.ContainsKey(name))
			{
				throw new ArgumentException(name);
			}

			// AddControl only records the name at the given 1-based position in a list and ignores
			// the bar passed in, unlike Visual Studio, which puts a button on that bar.
			return Automation.Make<Command>(new Answers
			{
				{"AddControl", a => {m_tools.Insert((int) a[1] - 1, name); return null;}},
				{"Delete", a => {m_commands.Remove(name); m_tools.Remove(name); return null;}}
			});
		}

		public string ToolsMenu
		{
			get{return string.Join(", ", m_tools.Select(name => m_commands[name]));}
		}

		public void Connect()
		{
			Type type = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CodePsy.dll")).GetTypes().Single(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Any(p => ((ProgIdAttribute) p).Value == m_progId));
			m_addIn = Activator.CreateInstance(type);
			Array custom = new object[0];
			((IDTExtensibility2) m_addIn).OnConnection(m_dte, ext_ConnectMode.ext_cm_Startup, Automation.Make<AddIn>(new Answers {{"get_ProgID", a => m_progId}}), ref custom);
			((IDTExtensibility2) m_addIn).OnStartupComplete(ref custom);
		}

		public void Disconnect()
		{
			Array custom = new object[0];
			((IDTExtensibility2) m_addIn).OnBeginShutdown(ref custom);
			((IDTExtensibility2) m_addIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		private IntPtr Child(IntPtr parent, string className)
		{
			IntPtr child = FindWindowEx(parent, IntPtr.Zero, className, "");
			return child != IntPtr.Zero ? child : CreateWindow(parent, className, "", null);
		}

		public void Open(string name, bool modified)
		{
			IntPtr container = Child(DisplayMode == vsDisplay.vsDisplayMDITabs ? Child(m_main, "MDIClient") : m_main, "EzMDIContainer");
			string title = modified ? name + "*" : name;
			IntPtr pane = CreateWindow(CreateWindow(container, "DockingView", title, null), "GenericPane", title, null);
			IntPtr editor = CreateWindow(CreateWindow(CreateWindow(pane, "VsSplitterRoot", "", null), "VsEditPane", "", null), "VsTextEditPane", "", m_editorProc);
			m_editors[name] = editor;
			m_records[editor] = new StringBuilder();
			m_active = name;
			SetFocus(editor);
		}

		private int EditorProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			Keys key = (Keys) wParam;

			if(msg == WM_CHAR)
			{
				m_records[hwnd].Append((char) wParam);
			}
			else if(msg == WM_KEYDOWN)
			{
				m_records[hwnd].Append("{" + (key == Keys.Return ? "Return" : key.ToString()) + "}");
			}
			else if(msg == WM_DESTROY)
			{
				m_editors.Remove(m_editors.Single(editor => editor.Value == hwnd).Key);
			}

			return 0;
		}

		// Closes the document's editor window; the editor lets the document go when its destroy message reaches it.
		public bool Close(string name)
		{
			DestroyWindow(m_editors[name]);
			return !m_editors.ContainsKey(name);
		}

		public string Record(string name)
		{
			return m_records[m_editors[name]].ToString();
		}

		public void Type(string text)
		{
			foreach(char c in text)
			{
				PressKey(c == '\n' ? (int) Keys.Return : char.ToUpper(c), c < ' ' ? 0 : c);
				DispatchMessages();
			}
		}

		public vsCommandStatus Run(string name)
		{
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null;
			bool handled = false;
			((IDTCommandTarget) m_addIn).QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);

			if(status == (vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled))
			{
				SetFocus(m_main);
				((IDTCommandTarget) m_addIn).Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref text, ref text, ref handled);
				SetFocus(m_editors[m_active]);
			}

			return status;
		}

		public static void Main(string[] args)
		{
			int file = args.Length > 1 && args[0] == "/command" ? 2 : 0;
			string name = args.Length > file ? args[file] : "Class1.cs";
			Devenv devenv = new Devenv();
			devenv.Connect();
			Console.WriteLine("Tools menu: " + devenv.ToolsMenu);
			devenv.Open(name, false);

			if(file == 2)
			{
				devenv.Run(args[1]);
			}

			devenv.Type(Console.In.ReadToEnd());
			Console.WriteLine(devenv.Record(name));
			devenv.Disconnect();
			Console.WriteLine("Tools menu: " + devenv.ToolsMenu);
		}
	}
}
