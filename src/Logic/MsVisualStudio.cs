/*
 * Expands short keywords typed in a Visual Studio code editor into code templates, driven by
 * Windows hooks and window messages. A thread keyboard hook feeds each key to KeyPressed, which
 * collects letters and treats Tab as the trigger. When the collected word names a pattern, the
 * pattern's tokens are queued in m_tokens, and every following Tab replays one token into the
 * editor. Replaying posts WM_CHAR and key messages to the editor's text pane, which HookEditor
 * finds by walking child windows and subclasses. A CBT hook unhooks that pane whenever focus
 * changes, and the EditorHandle property hooks it again lazily on the next write.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

using EnvDTE;

namespace CodePsy.Logic
{
	/// <summary>
	/// Subclasses must set FileExtension and Patterns before the first trigger, because the
	/// constructor installs both hooks at once.
	/// </summary>
	public abstract class MsVisualStudio
	{
		/// <summary>
		/// One parsed template; element[0] is its key and is consumed by the Patterns setter, not
		/// stored here.
		/// </summary>
		private struct Pattern
		{
			/// <summary>
			/// Text for successive Tab presses, where ".x" pairs stand for special keys that
			/// WriteNextToken decodes.
			/// </summary>
			public string[] Tokens;
			/// <summary>
			/// Name of a pattern to insert when Tab follows Enter while this pattern still has
			/// tokens pending; null if none.
			/// </summary>
			public string InlinePattern;
			/// <summary>
			/// Name of a pattern offered on the very next Tab after this pattern's last token was
			/// written; null if none.
			/// </summary>
			public string LinkedPattern;

			/// <summary>
			/// Expects at least four dash-separated fields, and an empty field becomes null.
			/// </summary>
			public Pattern(string[] element)
			{
				Tokens = element[1].Split(new char[] {','});
				InlinePattern = element[2] == "" ? null : element[2];
				LinkedPattern = element[3] == "" ? null : element[3];
			}
		}

		private delegate IntPtr WindowHookProc(int nCode, IntPtr wParam, IntPtr lParam);
		private delegate int KeyboardHookProc(int nCode, int wParam, int lParam);
		private delegate int EditorHookProc(IntPtr hwnd, int uMsg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Auto)]
		private static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

		[DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Auto)]
		private static extern IntPtr SetWindowLong(IntPtr hWnd, int index, [MarshalAs(UnmanagedType.FunctionPtr)] EditorHookProc newWndProc);

		[DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Auto)]
		private static extern IntPtr SetWindowLong(IntPtr hWnd, int index, IntPtr newWndProc);

		[DllImport("user32.dll", EntryPoint = "CallWindowProc", CharSet = CharSet.Auto)]
		private static extern int CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("kernel32")]
		private static extern int GetCurrentThreadId();

		private enum HookType
		{
			WH_KEYBOARD = 2,
			WH_CBT = 5
		}

		[DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Auto)]
		private static extern IntPtr SetWindowsHookEx(HookType idHook, Delegate lpfn, IntPtr hmod, IntPtr dwThreadId);

		[DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Auto)]
		private static extern int UnhookWindowsHookEx(IntPtr hhook);

		[DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Auto)]
		private static extern IntPtr CallNextHookEx(IntPtr hhook, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool PostMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int Msg, IntPtr wParam, IntPtr lParam);

		private const int GWL_WNDPROC = -4;
		private const int WM_DESTROY = 0x0002;
		private const int WM_CHAR = 0x0102;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_KEYUP = 0x0101;
		private const int VK_LEFT = 37;
		private const int VK_RIGHT = 39;
		private const int VK_UP = 38;
		private const int VK_DOWN = 40;
		private const int VK_HOME = 36;
		private const int VK_END = 35;
		private const int VK_RETURN = 13;
		private const int VK_TAB = 9;
		private const int VK_DELETE = 46;
		private const int VK_ESCAPE = 27;
		private const int VK_BACK = 0x08;
		private const int HCBT_SETFOCUS = 9;

		/// <summary>
		/// Delegates are kept in fields so the garbage collector keeps them alive while Windows
		/// holds pointers to them.
		/// </summary>
		private WindowHookProc m_windowHookProc;
		private IntPtr m_windowHookHandle;
		private KeyboardHookProc m_keyboardHookProc;
		private IntPtr m_keyboardHookHandle;
		private EditorHookProc m_editorHookProc;
		private IntPtr m_editorHandle;
		private IntPtr m_previousEditorProc;
		private _DTE m_dte;
		private string m_fileExtension;
		/// <summary>
		/// Maps pattern name to Pattern; duplicate names make the Patterns setter throw.
		/// </summary>
		private Hashtable m_patterns;
		/// <summary>
		/// Flat queue of pairs (pattern name, token text), front first; a pair with empty text
		/// marks the end of one pattern's tokens.
		/// </summary>
		private ArrayList m_tokens;
		/// <summary>
		/// Lower-case letters typed since the last non-letter key, compared against pattern names.
		/// </summary>
		private string m_buffer;
		/// <summary>
		/// True only when the previous key was Enter.
		/// </summary>
		private bool m_returnPressed;
		/// <summary>
		/// Set by WriteNextToken when a pattern ends; it survives only until the next key, since
		/// KeyPressed clears it unless that key is a consumed Tab.
		/// </summary>
		private string m_linkedPattern;
		private const char m_trigger = '\t';

		/// <summary>
		/// Hooks the editor on first use after each focus change; it stays Zero if the active
		/// document does not qualify.
		/// </summary>
		private IntPtr EditorHandle
		{
			get
			{
				if(m_editorHandle == IntPtr.Zero)
				{
					HookEditor();
				}

				return m_editorHandle;
			}
		}

		private void HookWindow()
		{
			m_windowHookProc = new WindowHookProc(WindowChanged);
			m_windowHookHandle = SetWindowsHookEx(HookType.WH_CBT, m_windowHookProc, IntPtr.Zero, new IntPtr(GetCurrentThreadId()));
		}

		private IntPtr WindowChanged(int nCode, IntPtr wParam, IntPtr lParam)
		{
			// Sending WM_DESTROY with a zero hwnd only restores the editor's old window procedure
			// and clears the handles, without calling it.
			if(nCode == HCBT_SETFOCUS)
			{
				EditorEvent(IntPtr.Zero, WM_DESTROY, IntPtr.Zero, IntPtr.Zero);
			}

			return CallNextHookEx(m_windowHookHandle, nCode, wParam, lParam);
		}

		private void UnhookWindow()
		{
			UnhookWindowsHookEx(m_windowHookHandle);
		}

		private void HookKeyboard()
		{
			m_keyboardHookProc = new KeyboardHookProc(KeyboardKeyPressed);
			m_keyboardHookHandle = SetWindowsHookEx(HookType.WH_KEYBOARD, m_keyboardHookProc, IntPtr.Zero, new IntPtr(GetCurrentThreadId()));
		}

		private int KeyboardKeyPressed(int nCode, int wParam, int lParam)
		{
			// Acts only when nCode is 3 and bit 31 of lParam is clear (a key going down); wParam
			// is the virtual-key code, so A to Z arrive as capitals. Returning 1 swallows the Tab
			// so the editor never sees it.
			if(nCode == 3 && lParam > 0 && KeyPressed((char) wParam) != 0)
			{
				return 1;
			}

			return (int) CallNextHookEx(m_keyboardHookHandle, nCode, new IntPtr(wParam), new IntPtr(lParam));
		}

		private void UnhookKeyboard()
		{
			UnhookWindowsHookEx(m_keyboardHookHandle);
		}

		private void HookEditor()
		{
			if(m_dte.ActiveDocument != null)
			{
				HookEditor(m_dte.MainWindow.HWnd, m_dte.ActiveDocument.ActiveWindow.Caption, m_dte.DisplayMode);
			}
		}

		private void HookEditor(IntPtr mainHwnd, string caption, vsDisplay mode)
		{
			// For "Form1.cs [Design]" the last dot is at 5, so the two characters from 6 are "cs";
			// with no dot the check starts at 0.
			int extensionStart = caption.LastIndexOf(".") + 1;

			if(caption.Length < extensionStart + 2 || caption.Substring(extensionStart, 2) != m_fileExtension)
			{
				return;
			}

			// The DockingView window title lacks the designer suffix.
			caption = caption.Replace(" [Design]", "");
			IntPtr hWnd = IntPtr.Zero;

			// The pane chain differs per display mode; any other mode leaves hWnd Zero and nothing
			// is hooked.
			if(mode == vsDisplay.vsDisplayMDITabs)
			{
				hWnd = FindWindowEx(mainHwnd, IntPtr.Zero, "MDIClient", string.Empty);
				hWnd = FindWindowEx(hWnd, IntPtr.Zero, "EzMDIContainer", string.Empty);
			}
			else if(mode == vsDisplay.vsDisplayMDI)
			{
				hWnd = FindWindowEx(mainHwnd, IntPtr.Zero, "EzMDIContainer", string.Empty);
			}

			if(hWnd == IntPtr.Zero)
			{
				return;
			}

			IntPtr handle = FindWindowEx(hWnd, IntPtr.Zero, "DockingView", caption);

			// An unsaved document's window title ends in "*".
			if(handle == IntPtr.Zero)
			{
				caption += "*";
			}

			handle = FindWindowEx(hWnd, IntPtr.Zero, "DockingView", caption);

			if(handle == IntPtr.Zero)
			{
				return;
			}

			handle = FindWindowEx(handle, IntPtr.Zero, "GenericPane", caption);

			if(handle == IntPtr.Zero)
			{
				return;
			}

			handle = FindWindowEx(handle, IntPtr.Zero, "VsSplitterRoot", string.Empty);

			if(handle == IntPtr.Zero)
			{
				return;
			}

			handle = FindWindowEx(handle, IntPtr.Zero, "VsEditPane", string.Empty);

			if(handle == IntPtr.Zero)
			{
				return;
			}

			m_editorHandle = FindWindowEx(handle, IntPtr.Zero, "VsTextEditPane", string.Empty);

			if(m_editorHandle == IntPtr.Zero)
			{
				return;
			}

			// Subclasses the text pane; the old procedure is kept so EditorEvent can forward to it
			// and restore it.
			m_editorHookProc = new EditorHookProc(EditorEvent);
			m_previousEditorProc = SetWindowLong(m_editorHandle, GWL_WNDPROC, m_editorHookProc);
		}

		/// <summary>
		/// Receives every message of the hooked pane and passes it on unchanged; on WM_DESTROY it
		/// first puts back the old procedure.
		/// </summary>
		protected virtual int EditorEvent(IntPtr hwnd, int uMsg, IntPtr wParam, IntPtr lParam)
		{
			if(uMsg == WM_DESTROY)
			{
				// Copied before the fields are cleared so the real WM_DESTROY can still reach the
				// old procedure.
				IntPtr previousEditorProc = m_previousEditorProc;

				if(m_editorHandle != IntPtr.Zero)
				{
					SetWindowLong(m_editorHandle, GWL_WNDPROC, m_previousEditorProc);
					m_editorHandle = IntPtr.Zero;
					m_previousEditorProc = IntPtr.Zero;
				}

				return hwnd == IntPtr.Zero ? 0 : CallWindowProc(previousEditorProc, hwnd, uMsg, wParam, lParam);
			}

			return CallWindowProc(m_previousEditorProc, hwnd, uMsg, wParam, lParam);
		}

		/// <summary>
		/// Posts a key down and key up with a virtual-key code, so it arrives after the current key
		/// finishes processing.
		/// </summary>
		private void WriteSpecialCharacter(int specialCharacter)
		{
			if(EditorHandle != IntPtr.Zero)
			{
				PostMessage(EditorHandle, WM_KEYDOWN, new IntPtr(specialCharacter), IntPtr.Zero);
				PostMessage(EditorHandle, WM_KEYUP, new IntPtr(specialCharacter), IntPtr.Zero);
			}
		}

		private void WriteCharacter(char aChar)
		{
			if(EditorHandle != IntPtr.Zero)
			{
				PostMessage(EditorHandle, WM_CHAR, new IntPtr(aChar), IntPtr.Zero);
			}
		}

		/// <summary>
		/// Format "name-tokens-inline-linked" joined by "|", with tokens split on ","; for example
		/// "else-.n{.n}.u.n,.d.n--" yields two tokens and no inline or linked pattern.
		/// </summary>
		protected string Patterns
		{
			set
			{
				foreach(string segment in value.Split('|'))
				{
					string[] elements = segment.Split('-');
					m_patterns.Add(elements[0], new Pattern(elements));
				}
			}
		}

		protected string FileExtension
		{
			set{m_fileExtension = value;}
		}

		protected MsVisualStudio(_DTE dte)
		{
			m_windowHookProc = null;
			m_windowHookHandle = IntPtr.Zero;
			m_keyboardHookProc = null;
			m_keyboardHookHandle = IntPtr.Zero;
			m_editorHookProc = null;
			m_editorHandle = IntPtr.Zero;
			m_previousEditorProc = IntPtr.Zero;
			m_dte = dte;
			m_fileExtension = "";
			m_patterns = new Hashtable();
			m_tokens = new ArrayList();
			m_buffer = "";
			m_returnPressed = false;
			m_linkedPattern = null;

			HookWindow();
			HookKeyboard();
		}

		public void Dispose()
		{
			UnhookKeyboard();
			UnhookWindow();
		}

		/// <summary>
		/// Returns 1 when the key was consumed by writing a token, otherwise 0 so the key passes
		/// through.
		/// </summary>
		private int KeyPressed(char aChar)
		{
			if(Char.IsLetter(aChar))
			{
				m_buffer += Char.ToLower(aChar);
			}
			else if(aChar == m_trigger)
			{
				// The typed word is already in the editor, so the pattern is queued without its
				// name.
				if(m_patterns.ContainsKey(m_buffer))
				{
					InsertPattern(m_buffer, false);
				}
				else if(m_returnPressed && m_tokens.Count > 0)
				{
					// Names such as "switch_case" can't be typed because the buffer holds only
					// letters, so they are reached only here or as linked patterns.
					string pattern = ((Pattern) m_patterns[m_tokens[0]]).InlinePattern;

					if(pattern != null)
					{
						InsertPattern(pattern, false);
					}
				}
				else if(m_linkedPattern != null)
				{
					// The linked name was never typed, so it is written in front of the first
					// token.
					InsertPattern(m_linkedPattern, true);
					m_linkedPattern = null;
				}

				m_buffer = "";

				// With nothing queued, Tab falls through and reaches the editor as a normal Tab.
				if(m_tokens.Count > 0)
				{
					WriteNextToken();
					m_returnPressed = false;
					return 1;
				}
			}
			else if(aChar == VK_BACK)
			{
				if(m_buffer.Length > 0)
				{
					m_buffer = m_buffer.Remove(m_buffer.Length - 1, 1);
				}
			}
			else
			{
				// Any other key breaks the word; Escape also drops all pending tokens.
				m_buffer = "";

				if(aChar == VK_ESCAPE)
				{
					m_tokens.Clear();
				}
			}

			m_returnPressed = aChar == '\r';
			m_linkedPattern = null;
			return 0;
		}

		/// <summary>
		/// Builds pairs at the front so a nested pattern runs before the rest of the outer one. For
		/// "else" the queue becomes [else, ".n{.n}.u.n", else, ".d.n", else, ""].
		/// </summary>
		private void InsertPattern(string pattern, bool withName)
		{
			m_tokens.Insert(0, "");
			m_tokens.Insert(0, pattern);
			string[] tokens = ((Pattern) m_patterns[pattern]).Tokens;

			for(int i = tokens.Length - 1; i >= 0; i--)
			{
				m_tokens.Insert(0, tokens[i]);
				m_tokens.Insert(0, pattern);
			}

			if(withName)
			{
				// Index 1 is the text of the first pair just inserted.
				m_tokens[1] = pattern + m_tokens[1];
			}
		}

		/// <summary>
		/// Writes the front token; for ".n{.n}.u.n" that is Return, "{", Return, "}", Up, Return,
		/// which opens a block and leaves the cursor inside it.
		/// </summary>
		private void WriteNextToken()
		{
			string token = (string) m_tokens[1];

			for(int i = 0; i < token.Length; i++)
			{
				if(token[i] == '.')
				{
					// The letter after a dot selects the key; a letter not listed leaves code 0.
					i++;
					int character = 0;

					switch(token[i])
					{
						case 'l':
							character = VK_LEFT;
							break;
						case 'r':
							character = VK_RIGHT;
							break;
						case 'u':
							character = VK_UP;
							break;
						case 'd':
							character = VK_DOWN;
							break;
						case 'h':
							character = VK_HOME;
							break;
						case 'e':
							character = VK_END;
							break;
						case 'n':
							character = VK_RETURN;
							break;
						case 't':
							character = VK_TAB;
							break;
						case 'x':
							character = VK_DELETE;
							break;
					}

					WriteSpecialCharacter(character);
				}
				else
				{
					WriteCharacter(token[i]);
				}
			}

			RemoveToken();

			// When the next pair is the end marker, its pattern's linked name is remembered and
			// the marker removed, so a pattern with no tokens left is never replayed.
			if(m_tokens.Count > 0 && (string)m_tokens[1] == "")
			{
				string pattern = ((Pattern) m_patterns[m_tokens[0]]).LinkedPattern;

				if(pattern != null)
				{
					m_linkedPattern = pattern;
				}

				RemoveToken();
			}
		}

		/// <summary>
		/// Removes the front pair: the pattern name and its token.
		/// </summary>
		private void RemoveToken()
		{
			m_tokens.RemoveAt(0);
			m_tokens.RemoveAt(0);
		}
	}

	public class CSharp : MsVisualStudio
	{
		public CSharp(_DTE dte, bool padding) : base(dte)
		{
			FileExtension = "cs";

			// The padded set puts spaces inside brackets, so its cursor moves step over one more
			// position, for example ".l.l" instead of ".l".
			if(padding)
			{
				Patterns = "catch- (  ).n{.n.n}.u.u.u.e.l.l,.d.d.x.u.e.n,.d.n--catch|checked-.n{.n}.u.n,.d.n--|class-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|do-.n{.n}while(  );.h.r.n.u.u.e.n,.d.d.e.l.l.l,.e.n--|else-.n{.n}.u.n,.d.n--|else if-(  ).n{.n.n}.u.u.u.e.l.l,.d.d.x.u.e.n,.d.n--else if|enum-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|finally-.n{.n}.u.n,.d.n--|fixed- (  ).n{.n.n}.u.u.u.e.l.l,.d.d.x.u.e.n,.d.n--|for- ( ; ;  ).n{.n.n}.u.u.u.e.l.l.l.l.l.l,.r.r,.r.r,.d.d.x.u.e.n,.d.n--|foreach- (  in  ).n{.n.n}.u.u.u.e.l.l.l.l.l.l,.r.r.r.r,.d.d.x.u.e.n,.d.n--|if-(  ).n{.n.n}.u.u.u.e.l.l,.d.d.x.u.e.n,.d.n--else if|interface-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|lock- (  ).n{.n.n}.u.u.u.e.l.l,.d.d.x.u.e.n,.d.n--|namespace-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|operator- (  ).n{.n.n}.u.u.u.e.l.l.l.l,.r.r,.d.d.x.u.e.n,.d.n--|struct-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|switch- (  ).n{.ncase  :.n.nbreak;.n}.u.u.u.u.u.e.l.l,.d.d.e.l.l,.e.x.n,.d.d.n-switch_case-|switch_case-case  :.n.nbreak;.u.u.e.l.l,.e.x.n-switch_case-|try-.n{.n}.u.n,.d.n--catch|unchecked-.n{.n}.u.n,.d.n--|while- (  ).n{.n.n}.u.u.u.e.l.l,.d.d.x.u.e.n,.d.n--";
			}
			else
			{
				Patterns = "catch- ().n{.n.n}.u.u.u.e.l,.d.d.x.u.e.n,.d.n--catch|checked-.n{.n}.u.n,.d.n--|class-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|do-.n{.n}while(  );.h.r.n.u.u.e.n,.d.d.e.l.l.l,.e.n--|else-.n{.n}.u.n,.d.n--|else if-().n{.n.n}.u.u.u.e.l,.d.d.x.u.e.n,.d.n--else if|enum-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|finally-.n{.n}.u.n,.d.n--|fixed- ().n{.n.n}.u.u.u.e.l,.d.d.x.u.e.n,.d.n--|for- (;;).n{.n.n}.u.u.u.e.l.l.l,.r,.r,.d.d.x.u.e.n,.d.n--|foreach- ( in ).n{.n.n}.u.u.u.e.l.l.l.l.l,.r.r.r.r,.d.d.x.u.e.n,.d.n--|if-().n{.n.n}.u.u.u.e.l,.d.d.x.u.e.n,.d.n--else if|interface-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|lock- ().n{.n.n}.u.u.u.e.l,.d.d.x.u.e.n,.d.n--|namespace-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|operator- ().n{.n.n}.u.u.u.e.l.l,.r,.d.d.x.u.e.n,.d.n--|struct-.n{.n.n}.u.u.u.e ,.d.d.x.u.e.n,.d.n--|switch- ().n{.ncase :.n.nbreak;.n}.u.u.u.u.u.e.l,.d.d.e.l,.e.x.n,.d.d.n-switch_case-|switch_case-case :.n.nbreak;.u.u.e.l,.e.x.n-switch_case-|try-.n{.n}.u.n,.d.n--catch|unchecked-.n{.n}.u.n,.d.n--|while- ().n{.n.n}.u.u.u.e.l,.d.d.x.u.e.n,.d.n--";
			}
		}
	}
}
