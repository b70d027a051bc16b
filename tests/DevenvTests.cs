/*
 * Tests the add-in end to end through the Devenv host. A test opens documents, types characters
 * and keys, runs the add-in's command and compares what an editor window received: typed
 * characters appear as themselves and keys as names in braces. Steps on the add-in's forms are
 * queued with When before Run, because the timer fires them while Run is in progress. Stored from
 * OptionsTests then reads what the form saved.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using VisualStudio;
using Xunit;

namespace CodePsy.Tests
{
	// The real add-in in the Visual Studio stand-in; each test starts connected, with the plain snippets saved.
	public class DevenvTests : IDisposable
	{
		/// <summary>
		/// This is the record of an if expansion without padding: parentheses, a new line, and
		/// braces around an empty line. Keys then walk the cursor up three lines, to the end and
		/// one left, which puts it between the parentheses.
		/// </summary>
		private const string If = "(){Return}{{Return}{Return}}{Up}{Up}{Up}{End}{Left}";
		/// <summary>
		/// The name is built as the host builds it in AddNamedCommand: the add-in's ProgID, a dot,
		/// then the command name.
		/// </summary>
		private const string Command = "CodePsy.Connect.CodePsy";
		private Devenv m_devenv = new Devenv();

		/// <summary>
		/// Hook type 5, passed below, is WH_CBT, whose callback can stop a focus change by
		/// returning nonzero.
		/// </summary>
		private delegate IntPtr FocusHookProc(int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern IntPtr SetWindowsHookEx(int idHook, FocusHookProc lpfn, IntPtr hmod, IntPtr dwThreadId);

		[DllImport("user32.dll")]
		private static extern int UnhookWindowsHookEx(IntPtr hhook);

		public DevenvTests()
		{
			// Without padding the expansions match If, with no spaces inside the parentheses.
			Logic.Options.Padding = false;
			m_devenv.Connect();
		}

		public void Dispose()
		{
			m_devenv.Disconnect();
		}

		private string Typed(string name, string text)
		{
			// Open makes the new document the active one and focuses its editor, so the keys land
			// there and the record holds only this document's input.
			m_devenv.Open(name, false);
			m_devenv.Type(text);
			return m_devenv.Record(name);
		}

		[Fact]
		public void LoadAddsTheCommandAndUnloadRemovesItWithTheHooks()
		{
			Assert.Equal("CodePsy...", m_devenv.ToolsMenu);
			// After Disconnect the command is gone from the Tools menu, and a keyword followed by
			// Tab passes through unchanged.
			m_devenv.Disconnect();
			Assert.Equal("", m_devenv.ToolsMenu);
			Assert.Equal("if{Tab}", Typed("Class1.cs", "if\t"));
		}

		[Fact]
		public void KeywordAndTabWriteTheBlockAndTabsWalkItsFields()
		{
			// The x fills the condition. The two Tabs after it become cursor keys and new lines,
			// and no Tab reaches the editor.
			Assert.Equal("if" + If + "x{Down}{Down}{Delete}{Up}{End}{Return}{Down}{Return}", Typed("Class1.cs", "if\tx\t\t"));
		}

		/// <summary>
		/// A backspace that brings the word back to if still expands it. Escape lets the next Tab
		/// through, and a .txt document gets no expansion.
		/// </summary>
		[Theory]
		[InlineData("Class1.cs", "iff\b\t", "iff{Back}" + If)]
		[InlineData("Class1.cs", "if\t\x1b\t", "if" + If + "{Escape}{Tab}")]
		[InlineData("Readme.txt", "if\t", "if")]
		public void BackspaceEscapeAndOtherDocuments(string name, string text, string record)
		{
			Assert.Equal(record, Typed(name, text));
		}

		/// <summary>
		/// After the two Tabs that leave the block, a further Tab writes else if with a fresh If
		/// block. In the switch, a Return and then a Tab write another case.
		/// </summary>
		[Theory]
		[InlineData("if\t\t\t\t", "if" + If + "{Down}{Down}{Delete}{Up}{End}{Return}{Down}{Return}else if" + If)]
		[InlineData("switch\t\n\t", "switch (){Return}{{Return}case :{Return}{Return}break;{Return}}{Up}{Up}{Up}{Up}{Up}{End}{Left}{Return}case :{Return}{Return}break;{Up}{Up}{End}{Left}")]
		public void LinkedAndInlineSnippets(string text, string record)
		{
			Assert.Equal(record, Typed("Class1.cs", text));
		}

		[Fact]
		public void FocusChangeAndClosingReleaseTheEditorAndTheNextExpansionFindsTheActiveOne()
		{
			// Class1 gets an expansion before Class2 opens. Its unchanged record shows the second
			// expansion went to the newly active editor, and Close reports that the closed editor
			// was let go.
			Typed("Class1.cs", "if\t");
			Assert.Equal("if" + If, Typed("Class2.cs", "if\t"));
			Assert.Equal("if" + If, m_devenv.Record("Class1.cs"));
			Assert.True(m_devenv.Close("Class2.cs"));
		}

		[Fact]
		public void FocusHookHandsOnTheAnswerOfAnOlderHookThatKeepsTheFocus()
		{
			// An older hook that answers 1 blocks every focus change while it is installed. Class2
			// opens but Class1 keeps the focus, so the typed x lands there; the add-in's hook, set
			// up later by Connect, has to hand that answer on.
			FocusHookProc keep = (nCode, wParam, lParam) => new IntPtr(1);
			m_devenv.Open("Class1.cs", false);
			m_devenv.Disconnect();
			IntPtr hook = SetWindowsHookEx(5, keep, IntPtr.Zero, IntPtr.Zero);
			m_devenv.Connect();
			m_devenv.Open("Class2.cs", false);
			UnhookWindowsHookEx(hook);
			// Keeps the delegate alive until after unhooking, so it cannot be collected while the
			// hook can still call it.
			GC.KeepAlive(keep);
			m_devenv.Type("x");
			Assert.Equal("x", m_devenv.Record("Class1.cs"));
		}

		[Theory]
		[InlineData(vsDisplay.vsDisplayMDI, false)]
		[InlineData(vsDisplay.vsDisplayMDITabs, true)]
		public void EditorIsFoundInMdiModeAndWhenModified(vsDisplay mode, bool modified)
		{
			// The display mode changes where Open builds the editor's windows, and modified adds *
			// to its title; the add-in has to find the editor in either case.
			m_devenv.DisplayMode = mode;
			m_devenv.Open("Class1.cs", modified);
			m_devenv.Type("if\t");
			Assert.Equal("if" + If, m_devenv.Record("Class1.cs"));
		}

		// Runs the step on the form of that caption once it shows, outside the timer's tick.
		private static void When(string caption, Action<Form> step)
		{
			// A Windows Forms timer ticks on this thread's message loop, so it fires while a form
			// opened during Run pumps messages.
			Timer timer = new Timer();
			timer.Tick += delegate
			{
				foreach(Form form in Application.OpenForms)
				{
					if(form.Text == caption && form.Visible)
					{
						// Stopping first keeps later ticks from running the step again while the
						// form is still visible.
						timer.Stop();
						form.BeginInvoke(step, form);
					}
				}
			};
			timer.Start();
		}

		private static void Click(Form form, string link)
		{
			LinkLabel label = (LinkLabel) form.Controls[link];
			// Calls the protected OnLinkClicked through reflection, raising LinkClicked with the
			// label's first link as a click would.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(label, new object[] {new LinkLabelLinkClickedEventArgs(label.Links[0])});
		}

		[Fact]
		public void QueryStatusAnswersForTheCommandAlone()
		{
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, m_devenv.Run("Other.Command"));
		}

		/// <summary>
		/// With padding switched on by the form, the expansion has two spaces inside the
		/// parentheses, and one more Left puts the cursor between them.
		/// </summary>
		[Theory]
		[InlineData(true, "if" + If)]
		[InlineData(false, "if(  ){Return}{{Return}{Return}}{Up}{Up}{Up}{End}{Left}{Left}")]
		public void ExecShowsTheSavedPaddingAndTogglingItSwitchesTheSnippets(bool saved, string record)
		{
			// Starts opposite to saved, so the check below fails if the step never ran.
			bool shown = !saved;
			Logic.Options.Padding = saved;
			m_devenv.Open("Class1.cs", false);
			When("CodePsy - Options", delegate(Form options)
			{
				CheckBox padding = (CheckBox) options.Controls["m_padding"];
				shown = padding.Checked;
				padding.Checked = !saved;
				Click(options, "m_close");
			});
			Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, m_devenv.Run(Command));
			Assert.Equal(saved, shown);
			// The toggled padding is stored as the text of the bool, True or False.
			Assert.Equal((!saved).ToString(), OptionsTests.Stored("Padding"));
			m_devenv.Type("if\t");
			Assert.Equal(record, m_devenv.Record("Class1.cs"));
		}

		[Fact]
		public void LicenseCodeFromTheLicenseFormIsSavedAndShownAsNoneWhenItDoesNotDecrypt()
		{
			string shown = null;
			Logic.Options.LicenseCode = "";
			m_devenv.Open("Class1.cs", false);
			When("CodePsy - Options", delegate(Form options)
			{
				When("CodePsy - License Code", delegate(Form license)
				{
					// This code is stored as the bytes 1, 2 and 3, but it does not decrypt, so the
					// form shows no license code.
					license.Controls["m_licenseCode"].Text = "1-2-3";
					Click(license, "m_close");
				});
				Click(options, "m_license");
				// This runs once Click returns, which is after the License dialog has closed.
				shown = options.Controls["m_licenseCode"].Text;
				Click(options, "m_close");
			});
			m_devenv.Run(Command);
			Assert.Equal(new byte[] {1, 2, 3}, OptionsTests.Stored("LicenseCode"));
			Assert.Equal("There is no license code.", shown);
		}
	}
}
