/*
 * Keeps a per-user copy of HOSPZU wired into Windows: an icon extracted from an embedded resource,
 * an Add/Remove Programs entry under HKCU, and a desktop shortcut that starts the stable launcher
 * with PlayArgument. SyncInstalledGame drives all of it inside Installation.WithGameFiles, and
 * Optional drops environmental errors so a failed step does not abort the caller. Existing .lnk
 * files are read through the WScript.Shell COM object, and only links judged owned (pointing at
 * the launcher, or at a legacy game executable) are ever overwritten or deleted. The chosen
 * shortcut name is stored in a marker file under Installation.Root, so later runs reuse that name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Eltavan.Studio {
	static class GameManagement {
		internal const string PlayArgument = "--play-hospzu";
		internal const string UninstallArgument = "--uninstall-hospzu";
		const string Title = "HOSPZU";
		internal const string LauncherName = "RaldeTix.exe";
		const string ProductKey = "EltavanStudio.HOSPZU";

		static string GameIcon {
			get {
				return Path.Combine(Installation.Root, "hospzu-marca-2.ico");
			}
		}
		internal static string StableLauncher {
			get {
				return Path.Combine(Installation.Root, LauncherName);
			}
		}
		internal static string RegistryPath {
			get {
				return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductKey;
			}
		}

		static string DesktopPath() {
			return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		}

		/// <summary>
		/// True only for a rooted target with no arguments, under Root\games\hospzu\ and named as
		/// one of the two game executables; the trailing separator keeps a sibling folder such as
		/// "hospzu2" from matching.
		/// </summary>
		static bool OwnedLegacyLink(string target, string arguments) {
			if (string.IsNullOrEmpty(target) || !Path.IsPathRooted(target) || !string.IsNullOrEmpty(arguments)) {
				return false;
			}
			string owned = Path.Combine(Installation.Root, "games", "hospzu") + Path.DirectorySeparatorChar;
			string executable = Path.GetFileName(target);
			return Path.GetFullPath(target).StartsWith(owned, StringComparison.OrdinalIgnoreCase) &&
				(string.Equals(executable, "PavilhaoCarmim.exe", StringComparison.OrdinalIgnoreCase) ||
					string.Equals(executable, "PavilhaoCarmim-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase));
		}
		/// <summary>
		/// Decides whether path may be written. A free path (no file and no directory) is usable;
		/// reparse points, unreadable links and links not owned are not. alreadyCorrect is set only
		/// for an owned link whose icon matches once quotes are stripped.
		/// </summary>
		static bool CanUseLink(dynamic shell, string path, out bool alreadyCorrect) {
			alreadyCorrect = false;
			if (!File.Exists(path)) {
				return !Directory.Exists(path);
			}
			if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
				return false;
			}
			dynamic shortcut = null;
			try {
				shortcut = shell.CreateShortcut(path);
				string target = shortcut.TargetPath;
				string arguments = shortcut.Arguments;
				bool owned = string.Equals(target, StableLauncher, StringComparison.OrdinalIgnoreCase) && arguments == PlayArgument;
				string icon = shortcut.IconLocation;
				alreadyCorrect = owned && string.Equals(icon.Replace("\"", ""), GameIcon + ",0", StringComparison.OrdinalIgnoreCase);
				return owned || OwnedLegacyLink(target, arguments);
			} catch (COMException) {
				return false;
			} finally {
				if (shortcut != null) {
					// Released in finally so the COM object is freed even when reading a property
					// throws.
					Marshal.FinalReleaseComObject(shortcut);
				}
			}
		}

		/// <summary>
		/// Returns true when the link at path ends up owned. The new link is saved to a temp .lnk
		/// first, then path is checked again before Replace or Move, because it may have appeared
		/// or changed while saving.
		/// </summary>
		static bool SaveShortcut(dynamic shell, string path) {
			bool alreadyCorrect;
			if (CanUseLink(shell, path, out alreadyCorrect)) {
				if (alreadyCorrect) {
					return true;
				}
			} else {
				return false;
			}
			// The temp file shares the target's directory, so the later Move or Replace stays in
			// one folder.
			string temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".lnk");
			bool owned;
			try {
				dynamic shortcut = shell.CreateShortcut(temp);
				try {
					shortcut.TargetPath = StableLauncher;
					shortcut.Arguments = PlayArgument;
					shortcut.WorkingDirectory = Installation.Root;
					shortcut.IconLocation = GameIcon + ",0";
					shortcut.Description = "Abrir HOSPZU pelo Eltavan Studio";
					shortcut.Save();
				} finally {
					Marshal.FinalReleaseComObject(shortcut);
				}
				if (File.Exists(path)) {
					if (CanUseLink(shell, path, out alreadyCorrect)) {
						if (!alreadyCorrect) {
							File.Replace(temp, path, null);
						}
						owned = true;
					} else {
						owned = false;
					}
				} else {
					File.Move(temp, path);
					owned = true;
				}
			} finally {
				// Removes the temp link when Replace was skipped, the link was not owned, or a
				// step threw.
				if (File.Exists(temp)) {
					File.Delete(temp);
				}
			}
			return owned;
		}

		/// <summary>
		/// Writes the embedded icon via a CreateNew temp file and a Move. A missing resource throws
		/// InvalidDataException, which Optional does not swallow; an icon created meanwhile makes
		/// Move throw IOException, which it does.
		/// </summary>
		static void EnsureGameIcon() {
			if (File.Exists(GameIcon)) {
				return;
			}
			Directory.CreateDirectory(Installation.Root);
			string temp = GameIcon + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("art.hospzu.ico"))
				using (FileStream target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
					if (source == null) {
						throw new InvalidDataException("O ícone do HOSPZU está indisponível.");
					}
					source.CopyTo(target);
				}
				File.Move(temp, GameIcon);
			} finally {
				if (File.Exists(temp)) {
					File.Delete(temp);
				}
			}
		}

		/// <summary>
		/// A marker whose name fails the pattern, points at a reparse point, or names a link that
		/// is gone or not owned ends the call without touching the desktop, so a deleted shortcut
		/// is not recreated. A plain name is repaired in place; a "(Homologação)" name falls
		/// through to create a regular shortcut.
		/// </summary>
		static void EnsureShortcut(string provisioned) {
			string desktop = DesktopPath();
			if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) {
				return;
			}
			Type shellType = Type.GetTypeFromProgID("WScript.Shell", true);
			object shell = Activator.CreateInstance(shellType);
			try {
				string preferred = null;
				if (File.Exists(provisioned)) {
					if ((File.GetAttributes(provisioned) & FileAttributes.ReparsePoint) != 0) {
						return;
					}
					string ownedName = File.ReadAllText(provisioned);
					// Accepts, e.g., "HOSPZU.lnk" or "HOSPZU (Homologação) - Eltavan Studio
					// (12).lnk"; \A and \z stop any path or extra text.
					if (!Regex.IsMatch(ownedName, @"\AHOSPZU(?: \(Homologação\))?(?: - Eltavan Studio(?: \(\d{1,2}\))?)?\.lnk\z")) {
						return;
					}
					preferred = Path.Combine(desktop, ownedName);
					bool ownsPreferred;
					if (!File.Exists(preferred) || !CanUseLink(shell, preferred, out ownsPreferred)) {
						return;
					}
					if (!ownedName.StartsWith("HOSPZU (Homologação)", StringComparison.Ordinal)) {
						if (!ownsPreferred) {
							SaveShortcut(shell, preferred);
						}
						return;
					}
				}
				// Candidate names are "HOSPZU", "HOSPZU - Eltavan Studio", then "(2)" to "(99)".
				// The first free or owned name wins. If none works, nothing is recorded.
				for (int index = 0; index < 100; index++) {
					string name = index == 0 ? Title : Title + (index == 1 ? " - Eltavan Studio" : " - Eltavan Studio (" + index + ")");
					string candidate = Path.Combine(desktop, name + ".lnk");
					if (SaveShortcut(shell, candidate)) {
						// Writing through a temp file plus Replace or Move means the marker never
						// holds half a name.
						string temp = provisioned + "." + Guid.NewGuid().ToString("N") + ".tmp";
						try {
							File.WriteAllText(temp, Path.GetFileName(candidate));
							if (File.Exists(provisioned)) {
								File.Replace(temp, provisioned, null);
							} else {
								File.Move(temp, provisioned);
							}
						} finally {
							if (File.Exists(temp)) {
								File.Delete(temp);
							}
						}
						bool ownedPreferred;
						// The old homologation link is removed only after the new name is
						// recorded, and only if it is still owned.
						if (preferred != null && File.Exists(preferred) && CanUseLink(shell, preferred, out ownedPreferred)) {
							File.Delete(preferred);
						}
						return;
					}
				}
			} finally {
				Marshal.FinalReleaseComObject(shell);
			}
		}

		/// <summary>
		/// The folder name must contain '-': for "1.4.0-win64" DisplayVersion becomes "1.4.0",
		/// while without '-' Substring throws ArgumentOutOfRangeException.
		/// </summary>
		static void Register(string folder) {
			string version = Path.GetFileName(folder);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
				key.SetValue("DisplayName", Title);
				key.SetValue("DisplayVersion", version.Substring(0, version.LastIndexOf('-')));
				key.SetValue("Publisher", "Eltavan Studio");
				key.SetValue("InstallLocation", folder);
				key.SetValue("DisplayIcon", "\"" + GameIcon + "\",0");
				key.SetValue("UninstallString", "\"" + StableLauncher + "\" " + UninstallArgument);
				key.SetValue("NoModify", 1, RegistryValueKind.DWord);
				key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// Only I/O, access, security, COM, type-load and not-implemented errors are swallowed. Anything else
		/// propagates.
		/// </summary>
		static void Optional(Action action) {
			try {
				action();
			} catch (Exception exception) {
				if (!(exception is IOException) && !(exception is UnauthorizedAccessException) && !(exception is SecurityException) && !(exception is COMException) && !(exception is TypeLoadException) && !(exception is NotImplementedException)) {
					throw;
				}
			}
		}

		internal static void SyncInstalledGame() {
			Optional(delegate() {
				Installation.WithGameFiles(delegate() {
					string folder = Installation.FindGameDirectory();
					string provisioned = Path.Combine(Installation.Root, ".hospzu-desktop-shortcut");
					if (folder == null) {
						// With throwOnMissingSubKey false, an absent key is not an error.
						Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
						// Without a game directory, work goes on only when a marker exists, so the
						// icon and recorded shortcut are kept up to date.
						if (!File.Exists(provisioned)) {
							return;
						}
					}
					EnsureGameIcon();
					if (folder != null) {
						// Nested Optional lets a registry failure skip only registration, not the
						// shortcut step.
						Optional(delegate() {
							Register(folder);
						});
					}
					// The shortcut targets StableLauncher, so it is made only while that file
					// exists.
					if (File.Exists(StableLauncher)) {
						EnsureShortcut(provisioned);
					}
				});
			});
		}

		internal static void OpenGameFolder() {
			string folder = Installation.FindGameDirectory();
			if (folder == null) {
				throw new IOException("O HOSPZU já não está instalado.");
			}
			ProcessStartInfo start = new ProcessStartInfo(folder);
			start.UseShellExecute = true;
			start.Verb = "open";
			// The returned Process, possibly null, is disposed at once; nothing waits on it.
			using (Process.Start(start)) {
			}
		}

		internal static bool ConfirmRemoval(IWin32Window owner) {
			// Button2 makes "No" the default, so pressing Enter keeps the game.
			return MessageBox.Show(owner, "Desinstalar os arquivos do HOSPZU deste computador? A licença, as partidas salvas e o atalho da área de trabalho serão mantidos.", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
		}

		internal static void Uninstall() {
			Installation.WithGameFiles(delegate() {
				Installation.RemoveGameFiles();
				Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
			});
		}

		internal static void UninstallFromWindows() {
			if (!ConfirmRemoval(null)) {
				return;
			}
			try {
				Uninstall();
			} catch (Exception exception) {
				// Only I/O, access and security errors become a warning with exit code 1; anything
				// else propagates.
				if (!(exception is IOException) && !(exception is UnauthorizedAccessException) && !(exception is SecurityException)) {
					throw;
				}
				MessageBox.Show("Não foi possível desinstalar o HOSPZU.\n\n" + exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				Environment.ExitCode = 1;
			}
		}
	}
}
