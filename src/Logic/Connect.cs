/*
 * Acts as the Visual Studio add-in entry point. On connection it registers one named command on
 * the Tools command bar and creates the C# handler using the stored padding setting. On
 * disconnection it deletes that command and disposes the handler. Exec opens the options dialog,
 * and the dialog's events write settings back through Options. m_cSharp is the only shared state,
 * and Enable and Disable keep at most one handler alive.
 */
using System;
using System.Runtime.InteropServices;

using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using EnvDTE;

using CodePsy.UI;

namespace CodePsy.Logic
{
	/// <summary>The object for implementing an Add-in</summary>
	/// <seealso class='IDTExtensibility2' />
	[GuidAttribute("4C00D455-085D-4CE4-B1E5-7CF5A4167452"), ProgId("CodePsy.Connect")]
	public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private _DTE m_applicationObject;
		private MsVisualStudio m_cSharp;

		/// <summary>
		/// Creates the handler only when none exists, so repeated calls never stack instances.
		/// Padding is read from the registry at this moment and passed to the constructor.
		/// </summary>
		private void Enable()
		{
			if(m_cSharp == null)
			{
				m_cSharp = new CSharp(m_applicationObject, Options.Padding);
			}
		}

		/// <summary>
		/// Disposes the handler and clears the field, so the next Enable builds a fresh one.
		/// </summary>
		private void Disable()
		{
			if(m_cSharp != null)
			{
				m_cSharp.Dispose();
				m_cSharp = null;
			}
		}

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			m_applicationObject = (_DTE) application;

			// Any failure to register the command or its menu control is swallowed, so Enable
			// still runs afterwards.
			try
			{
				object[] contextGuids = new object[0];
				Command command = m_applicationObject.Commands.AddNamedCommand((AddIn) addInInst, "CodePsy", "CodePsy...", "CodePsy", false, 59, ref contextGuids, (int) (vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled));
				CommandBar commandBar = ((CommandBars) m_applicationObject.CommandBars)["Tools"];
				// Count + 1 places the new control after every existing control on the Tools bar.
				command.AddControl(commandBar, commandBar.Controls.Count + 1);
			}
			catch(Exception)
			{
			}

			Enable();
		}

		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			try
			{
				// The full name is the ProgId followed by the short name given to AddNamedCommand,
				// and QueryStatus and Exec match against the same name.
				Command command = m_applicationObject.Commands.Item("CodePsy.Connect.CodePsy", -1);
				command.Delete();
			}
			catch(Exception)
			{
			}

			Disable();
		}

		public void OnAddInsUpdate(ref Array custom)
		{
		}

		public void OnStartupComplete(ref Array custom)
		{
		}

		public void OnBeginShutdown(ref Array custom)
		{
		}

		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Status is set only when no text is requested and only for this command; other calls
			// leave status unchanged.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "CodePsy.Connect.CodePsy")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
			}
		}

		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			handled = false;

			// handled stays false unless this add-in's command runs with the default option.
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "CodePsy.Connect.CodePsy")
				{
					handled = true;
					// The dialog is seeded from the registry. ShowDialog blocks while the event
					// handlers run, and the dialog is disposed afterwards.
					UI.Options options = new UI.Options(Options.Padding, Options.LicenseCode);
					options.PaddingChanged += new UI.Options.PaddingEventHandler(OnPaddingChanged);
					options.LicenseCodeChanged += new UI.Options.LicenseCodeEventHandler(OnLicenseCodeChanged);
					options.ShowDialog();
					options.Dispose();
				}
			}
		}

		/// <summary>
		/// Padding reaches the handler only through its constructor, so the handler is torn down
		/// and rebuilt around the registry write.
		/// </summary>
		private void OnPaddingChanged(bool isPadded)
		{
			Disable();
			Options.Padding = isPadded;
			Enable();
		}

		private void OnLicenseCodeChanged(UI.Options options, string licenseCode)
		{
			// Reading back through the getter makes the dialog show what decrypts from the
			// registry. If parsing fails, nothing is written and the previous value or null comes
			// back.
			Options.LicenseCode = licenseCode;
			options.LicenseCode = Options.LicenseCode;
		}
	}
}
