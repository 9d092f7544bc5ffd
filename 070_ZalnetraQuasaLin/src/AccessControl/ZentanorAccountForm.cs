/*
 * Shows a window for signing into an account service, showing the account type and a status line,
 * and, when a tool name is given, closing with an OK result once that tool is allowed. The
 * constructor builds the layout and wires the handlers. Each button action and the Shown handler
 * run through RunAsync, which allows one operation at a time and turns failures into status text.
 * UpdateFields picks which of the eight label/input field pairs are visible from the signed-in
 * state, editingCredentials, the selected mode and any pending emailAttempt. The email-code modes
 * pass through SignInAsync twice: once to request a code and once to verify it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.AccessControl
{
	internal sealed class ZentanorAccountForm : Form
	{
		/// <summary>
		/// Null means no tool check; otherwise Shown, SignInAsync and CheckToolAsync close the form
		/// with OK once this tool is allowed.
		/// </summary>
		private readonly string tool;
		/// <summary>
		/// Its token goes to every client call and is cancelled on FormClosing and Dispose, so
		/// pending awaits end in OperationCanceledException, which RunAsync and LoadProfileAsync
		/// ignore.
		/// </summary>
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private readonly Label account = new Label();
		private readonly Label status = new Label();
		private readonly Button signIn = new Button(), refresh = new Button(), signOut = new Button(), close = new Button(), showPassword = new Button(), showConfirmation = new Button();
		private readonly Label accountType = new Label();
		private readonly LinkLabel zentanorLink = new LinkLabel(), siteLink = new LinkLabel(), adminLink = new LinkLabel();
		private readonly ComboBox mode = new ComboBox{ DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly TextBox identifier = new TextBox(), username = new TextBox(), password = new TextBox(), confirmation = new TextBox(), code = new TextBox();
		private readonly TableLayoutPanel fields = new TableLayoutPanel();
		private readonly Label identifierLabel = new Label();
		/// <summary>
		/// Non-null from the moment a code is sent until it is verified. While set, the sign-in
		/// button reads "Verify", the identifier is locked and the code field is shown.
		/// </summary>
		private NativeEmailAttempt emailAttempt;
		/// <summary>
		/// busy stops a second operation from starting while one is awaited; editingCredentials
		/// lets a signed-in user bring the credential fields back.
		/// </summary>
		private bool busy, editingCredentials;
		/// <summary>
		/// The last email shown, so "Checking account type..." appears only when the account
		/// changes and not on every refresh.
		/// </summary>
		private string displayedEmail;

		internal ZentanorAccountForm(string requestedTool)
		{
			tool = requestedTool;
			Text = "ZENTANOR Account | 0.20.155";
			ClientSize = new Size(600, 704); MinimumSize = new Size(560, 480); StartPosition = FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Account | 0.20.155");
			// Rows are header 32, fields auto-sized, status 80, buttons 40 and version 32 pixels.
			var layout = new TableLayoutPanel{ Dock = DockStyle.Fill, Padding = new Padding(24, 64, 24, 24), ColumnCount = 4, RowCount = 5, AutoScroll = true };
			for (var column = 0; column < 4; column++) layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
			foreach (var label in new[] { account, status })
			{
				label.Dock = DockStyle.Fill; label.AutoEllipsis = false; label.Margin = new Padding(0, 0, 0, 8);
			}
			layout.Controls.Add(account, 0, 0); layout.SetColumnSpan(account, 4);
			fields.Dock = DockStyle.Top; fields.AutoSize = true; fields.ColumnCount = 1; fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			fields.Margin = new Padding(0, 0, 0, 16);
			accountType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			AddField(new Label { Text = "Account type" }, accountType);
			var linkPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
			for (var column = 0; column < 3; column++) linkPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333f));
			ConfigureLink(zentanorLink, "ZENTANOR Online", "https://zentanor.vendor.example/");
			ConfigureLink(siteLink, "Official website", "https://vendor.example/");
			ConfigureLink(adminLink, "Administration", "https://zentanor.vendor.example/admin");
			linkPanel.Controls.Add(zentanorLink, 0, 0); linkPanel.Controls.Add(siteLink, 1, 0); linkPanel.Controls.Add(adminLink, 2, 0);
			AddField(new Label { Text = "Web" }, linkPanel);
			mode.Items.AddRange(new object[] { "Email or username + password", "Email code", "Create account password", "Reset password" });
			AddField(new Label { Text = "Sign-in method" }, mode);
			AddField(identifierLabel, identifier);
			AddField(new Label { Text = "Username" }, username);
			AddPasswordField(new Label { Text = "ZENTANOR password (4-128 characters)" }, password, showPassword);
			AddPasswordField(new Label { Text = "Confirm password" }, confirmation, showConfirmation);
			AddField(new Label { Text = "Email verification code" }, code);
			// Password boxes accept 256 characters, so longer input reaches the 4-128 check in
			// SignInAsync instead of being cut off silently.
			identifier.MaxLength = 254; username.MaxLength = 32; password.MaxLength = confirmation.MaxLength = 256; code.MaxLength = 8;
			password.UseSystemPasswordChar = confirmation.UseSystemPasswordChar = true;
			showPassword.Click += delegate { TogglePassword(password, showPassword); };
			showConfirmation.Click += delegate { TogglePassword(confirmation, showConfirmation); };

			layout.Controls.Add(fields, 0, 1); layout.SetColumnSpan(fields, 4);
			layout.Controls.Add(status, 0, 2); layout.SetColumnSpan(status, 4);
			var buttons = new[] { signIn, refresh, signOut, close };
			string[] texts = { "Sign in", "Refresh", "Sign out", "Close" };
			for (var index = 0; index < buttons.Length; index++) { buttons[index].Text = texts[index]; buttons[index].Anchor = AnchorStyles.Top | AnchorStyles.Left; buttons[index].Margin = new Padding(4, 0, 4, 0); layout.Controls.Add(buttons[index], index, 3); }
			// Makes all four buttons the width of the narrowest column minus their 4+4 margin. For
			// example, columns of 138 pixels give buttons 130 wide and 40 high.
			layout.Layout += delegate
			{
				var widths = layout.GetColumnWidths();
				if (widths.Length != 4) return;
				var width = Math.Min(Math.Min(widths[0], widths[1]), Math.Min(widths[2], widths[3])) - signIn.Margin.Horizontal;
				if (width <= 0) return;
				foreach (var button in buttons) button.Size = new Size(width, (Int32)layout.RowStyles[3].Height);
			};
			var versionLabel = new Label { Text = "ZENTANOR Online 0.20.155", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 0, 0) };
			layout.Controls.Add(versionLabel, 0, 4); layout.SetColumnSpan(versionLabel, 4);
                Controls.Add(layout);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
			// The handler is attached before SelectedIndex is set, so setting it to 0 runs the
			// handler once and lays out the fields for the first mode. Each later mode change
			// drops any pending code attempt and clears the secrets.
			mode.SelectedIndexChanged += delegate { emailAttempt = null; password.Clear(); confirmation.Clear(); code.Clear(); HidePasswords(); UpdateFields(); }; mode.SelectedIndex = 0;
			signIn.Click += async delegate
			{
				var state = ZentanorAccountGate.Client.ReadState();
				// When already signed in, the first click only reveals the credential fields; a
				// later click signs in.
				if (state != null && state.SignedIn && !editingCredentials)
				{
					editingCredentials = true;
					UpdateFields();
					return;
				}
				await RunAsync(SignInAsync);
			};
			refresh.Click += async delegate
			{
				await RunAsync(async delegate
				{
					// With a code pending, clearing emailAttempt makes SignInAsync request a fresh
					// code, which is the "Resend code" behaviour.
					if (emailAttempt != null) { emailAttempt = null; code.Clear(); await SignInAsync(); }
					else await RefreshAsync();
				});
			};
			signOut.Click += async delegate { await RunAsync(async delegate { await ZentanorAccountGate.Client.SignOutAsync(cancellation.Token); emailAttempt = null; editingCredentials = false; status.Text = "Signed out."; ShowAccount(); UpdateFields(); }); };
			close.Click += delegate { Close(); };
			Shown += async delegate
			{
				await RunAsync(async delegate
				{
					ShowAccount();
					var state = ZentanorAccountGate.Client.ReadState();
					if (state != null && state.SignedIn) identifier.Text = state.Email;
					// A tool already allowed locally closes the form at once, before any profile
					// request.
					if (tool != null && ZentanorAccountGate.Client.AllowsLocally(tool)) { DialogResult = DialogResult.OK; Close(); return; }
					if (state != null && state.SignedIn) await LoadProfileAsync();
				});
			};
			FormClosing += delegate { cancellation.Cancel(); };
		}
		/// <summary>
		/// Each field takes two rows (label 24, input 40), so field k sits at rows 2k and 2k+1. The
		/// call order in the constructor sets the indices ShowField uses: 0 account type, 1 web, 2
		/// mode, 3 identifier, 4 username, 5 password, 6 confirmation, 7 code.
		/// </summary>
		private void AddField(Label label, Control input)
		{
			var row = fields.RowCount; fields.RowCount += 2;
			fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
			label.Dock = DockStyle.Fill; label.TextAlign = System.Drawing.ContentAlignment.BottomLeft; label.Margin = new Padding(0, 0, 0, 4);
			input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 0, 0, 8);
			fields.Controls.Add(label, 0, row); fields.Controls.Add(input, 0, row + 1);
		}
		private void ConfigureLink(LinkLabel link, string label, string url)
		{
			link.Text = label; link.Dock = DockStyle.Fill; link.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; link.Margin = new Padding(0, 0, 8, 8);
			// A failure to launch the link is reported in the status label instead of being
			// thrown.
			link.LinkClicked += delegate { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { status.Text = "Could not open the website."; } };
		}
		private void AddPasswordField(Label label, TextBox input, Button toggle)
		{
			var inline = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty };
			inline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); inline.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
			input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 0, 8, 8);
			toggle.Text = "Show"; toggle.Dock = DockStyle.Fill; toggle.Margin = new Padding(0, 0, 0, 8);
			inline.Controls.Add(input, 0, 0); inline.Controls.Add(toggle, 1, 0);
			AddField(label, inline);
		}
		private static void TogglePassword(TextBox input, Button toggle)
		{
			input.UseSystemPasswordChar = !input.UseSystemPasswordChar;
			toggle.Text = input.UseSystemPasswordChar ? "Show" : "Hide";
		}
		private void HidePasswords()
		{
			password.UseSystemPasswordChar = confirmation.UseSystemPasswordChar = true;
			showPassword.Text = showConfirmation.Text = "Show";
		}
		private void ShowField(Int32 index, Boolean visible)
		{
			// For example, index 5 maps to rows 10 and 11. Hidden rows drop to zero height so the
			// panel closes up.
			var row = index * 2;
			fields.GetControlFromPosition(0, row).Visible = visible;
			fields.GetControlFromPosition(0, row + 1).Visible = visible;
			fields.RowStyles[row].Height = visible ? 24 : 0;
			fields.RowStyles[row + 1].Height = visible ? 40 : 0;
		}
		private void UpdateFields()
		{
			// Signed in and not editing shows only the account type and web rows. Otherwise rows
			// 2-7 are shown and then narrowed by mode. For example, mode 1 hides username,
			// password and confirmation, and mode 2 shows all three.
			var state = ZentanorAccountGate.Client.ReadState();
			var active = state != null && state.SignedIn && !editingCredentials;
			ShowField(0, active); ShowField(1, active);
			for (var index = 2; index <= 7; index++) ShowField(index, !active);
			// Matches only the exact text "Owner", so "Owner Office" does not show the admin link.
			adminLink.Visible = active && accountType.Text == "Owner";
			if (active)
			{
				signIn.Text = ZentanorAccountGate.Client.HasPermanentOfficeActivation() ? "Change account" : "Sign in again";
				refresh.Text = "Refresh"; signOut.Enabled = true; AcceptButton = refresh;
				return;
			}
			var advanced = mode.SelectedIndex >= 2;
			identifierLabel.Text = mode.SelectedIndex == 0 ? "Email or username" : "Email";
			ShowField(4, mode.SelectedIndex == 2); ShowField(5, mode.SelectedIndex != 1); ShowField(6, advanced); ShowField(7, emailAttempt != null);
			identifier.Enabled = emailAttempt == null;
			signIn.Text = mode.SelectedIndex == 0 ? "Sign in" : emailAttempt == null ? "Send code" : "Verify";
			refresh.Text = emailAttempt == null ? "Refresh" : "Resend code";
			AcceptButton = signIn;
		}
		private void ShowAccount()
		{
			// Office activation shows a fixed type without a profile lookup. Otherwise the cached
			// profile is used, or a placeholder that RunAsync replaces if nothing fills it.
			var state = ZentanorAccountGate.Client.ReadState();
			account.Text = state != null && state.SignedIn ? state.Email : "Not signed in";
			if (state == null || !state.SignedIn)
			{
				displayedEmail = null;
				accountType.Text = "";
			}
			else if (ZentanorAccountGate.Client.HasPermanentOfficeActivation())
			{
				displayedEmail = state.Email;
				accountType.Text = "Owner Office";
			}
			else
			{
				var profile = ZentanorAccountGate.Client.GetCachedProfile(state);
				if (profile != null) accountType.Text = profile.TypeName;
				else if (!String.Equals(displayedEmail, state.Email, StringComparison.OrdinalIgnoreCase))
				{
					accountType.Text = "Checking account type...";
				}
				displayedEmail = state.Email;
			}
			UpdateFields();
		}
		private async Task LoadProfileAsync()
		{
			// An office activation skips the network request.
			if (ZentanorAccountGate.Client.HasPermanentOfficeActivation())
			{
				accountType.Text = "Owner Office";
				status.Text = "Office activation saved. Works offline without clock checks.";
				UpdateFields();
				return;
			}
			try
			{
				var profile = await ZentanorAccountGate.Client.GetProfileAsync(cancellation.Token);
				if (!IsDisposed)
				{
					accountType.Text = profile.TypeName; UpdateFields();
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				if (!IsDisposed)
				{
					// On failure the last cached account type stays visible, and the status
					// explains why it was not refreshed.
					var cached = ZentanorAccountGate.Client.GetCachedProfile(ZentanorAccountGate.Client.ReadState());
					accountType.Text = cached == null ? "Not confirmed" : cached.TypeName;
					status.Text = NativeAccessClient.AccountProfileFailure(exception) + (cached == null ? "" : " Last verified account type is shown.");
					UpdateFields();
				}
			}
		}
		private async Task RunAsync(Func<Task> operation)
		{
			// A call made while busy returns at once and does nothing.
			if (busy) return;
			busy = true;
			// Close stays enabled so the window can be dismissed during a request, which cancels
			// it.
			signIn.Enabled = refresh.Enabled = signOut.Enabled = fields.Enabled = false;
			try
			{
				await operation();
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				if (!IsDisposed)
				{
					var native = exception as NativeAccessRequestException;
					// HTTP-style status codes map to fixed messages: 401 bad credentials or code,
					// 403 blocked, 429 rate limit, 409 username/password setup conflict. Other
					// request errors get a generic retry message.
					status.Text = native == null ? (NativeAccessClient.AccountConnectionFailure(exception) ?? exception.Message) : native.Status == 401 ? "Incorrect credentials or an expired code. Please retry." : native.Status == 403 ? "This account or device cannot sign in. Contact the account owner." : native.Status == 429 ? "Too many attempts. Wait before trying again." : native.Status == 409 ? "Username or password setup could not be completed. Choose another username, or use Reset password." : "Sign-in could not be completed. Please retry.";
					// A code that is used up or expired is dropped, so the next click requests a
					// new one instead of verifying again.
					if (emailAttempt != null && (emailAttempt.Consumed || DateTime.UtcNow >= emailAttempt.ExpiresUtc)) emailAttempt = null;
				}
			}
			finally
			{
				busy = false;
				if (!IsDisposed)
				{
					// The placeholder is never left showing after an operation ends.
					if (accountType.Text == "Checking account type...") accountType.Text = "Not confirmed";
					signIn.Enabled = refresh.Enabled = signOut.Enabled = fields.Enabled = true; UpdateFields();
				}
			}
		}
		private async Task SignInAsync()
		{
			if (String.IsNullOrWhiteSpace(identifier.Text)) { status.Text = "Enter your email or username."; return; }
			var advanced = mode.SelectedIndex >= 2;
			// Every mode except email code (1) needs a password. Modes 2 and 3 also need 4-128
			// characters and a matching confirmation.
			if (mode.SelectedIndex != 1 && String.IsNullOrEmpty(password.Text))
			{
				status.Text = "Enter your ZENTANOR password."; return;
			}
			if (advanced && (password.Text.Length < 4 || password.Text.Length > 128 || password.Text != confirmation.Text))
			{
				status.Text = "Use at least 4 characters and confirm the same password."; return;
			}
			// Checked on the trimmed, lowercased name: one letter or digit, then 2-31 more allowed
			// characters, so 3 to 32 in total.
			if (mode.SelectedIndex == 2 && !NativeAccessState.Match(username.Text.Trim().ToLowerInvariant(), "[a-z0-9][a-z0-9._-]{2,31}"))
			{
				status.Text = "Username must contain 3-32 letters, numbers, dots, underscores or hyphens."; return;
			}
			// First pass of a code mode. It requests the code for the purpose "login", "register"
			// or "reset" and returns so the user can type it in.
			if (mode.SelectedIndex != 0 && emailAttempt == null)
			{
				status.Text = "Sending email code...";
				emailAttempt = await ZentanorAccountGate.Client.RequestEmailCodeAsync(identifier.Text.Trim(), mode.SelectedIndex == 1 ? "login" : mode.SelectedIndex == 2 ? "register" : "reset", cancellation.Token);
				if (!IsDisposed) { status.Text = "Code sent."; UpdateFields(); code.Focus(); }
				return;
			}
			if (emailAttempt != null && !NativeAccessState.Match(code.Text.Trim(), "[0-9]{8}")) { status.Text = "Enter the eight-digit email code."; return; }
			status.Text = "Signing in...";
			bool succeeded;
			try
			{
				succeeded = mode.SelectedIndex == 0
					? await ZentanorAccountGate.Client.SignInWithPasswordAsync(identifier.Text.Trim(), password.Text, cancellation.Token)
					: await ZentanorAccountGate.Client.VerifyEmailCodeAsync(emailAttempt, code.Text.Trim(), mode.SelectedIndex == 2 ? username.Text.Trim() : null, advanced ? password.Text : null, cancellation.Token);
			}
			finally
			{
				// Password, confirmation and code are cleared even if the request throws.
				password.Clear(); confirmation.Clear(); code.Clear();
			}
			emailAttempt = null;
			if (IsDisposed) return;
			// A false result without an exception means the account was requested and awaits the
			// owner's approval.
			if (!succeeded) { status.Text = "Account requested. Waiting for account owner approval."; return; }
			editingCredentials = false;
			ShowAccount(); status.Text = "Activating access...";
			var deviceStatus = await ZentanorAccountGate.Client.RefreshDeviceAsync(cancellation.Token);
			NativeToolDecision decision;
			// Permissions are fetched only once the device reports "active".
			if (deviceStatus != "active")
				decision = new NativeToolDecision(false, "Device access is unavailable for this account.", false);
			else decision = await ZentanorAccountGate.Client.RefreshPermissionsAsync(cancellation.Token);
			if (IsDisposed) return;
			// The server decision and the local tool check must both allow access before the form
			// closes.
			var allowed = decision.Allowed && (tool == null || ZentanorAccountGate.Client.AllowsLocally(tool));
			status.Text = allowed ? "Access is ready." : decision.Allowed ? "This account cannot use the requested tool." : decision.Message;
			if (allowed)
			{
				DialogResult = DialogResult.OK; Close();
			}
		}
		private async Task RefreshAsync()
		{
			// With office activation there is no device check: only a profile reload, or a tool
			// check when a tool is set.
			if (ZentanorAccountGate.Client.HasPermanentOfficeActivation()) { ShowAccount(); if (tool == null) await LoadProfileAsync(); else await CheckToolAsync(); return; }
			status.Text = "Checking device...";
			var deviceStatus = await ZentanorAccountGate.Client.RefreshDeviceAsync(cancellation.Token);
			if (IsDisposed) return;
			ShowAccount();
			if (tool == null) await LoadProfileAsync();
			if (deviceStatus != "active")
			{
				// "pending" means the device awaits approval; any other non-active value asks the
				// user to sign in again.
				status.Text = deviceStatus == "pending" ? "Waiting for device approval in the administration page." : "Sign in again to reconnect this device.";
				return;
			}
			if (tool != null) await CheckToolAsync();
			else
			{
				var decision = await ZentanorAccountGate.Client.RefreshPermissionsAsync(cancellation.Token);
				if (!IsDisposed) status.Text = decision.Allowed ? "Device approved. Access is ready." : decision.Message;
			}
		}
		private async Task CheckToolAsync()
		{
			status.Text = "Verifying access...";
			// The decision message is shown whether or not access is granted.
			var decision = await ZentanorAccountGate.Client.CheckToolAsync(tool, cancellation.Token);
			if (IsDisposed) return;
			status.Text = decision.Message;
			if (decision.Allowed) { DialogResult = DialogResult.OK; Close(); }
		}
		protected override void Dispose(Boolean disposing)
		{
			// Cancels outstanding requests and clears secret fields and the pending code attempt
			// before the controls are released.
			if (disposing) { cancellation.Cancel(); password.Clear(); confirmation.Clear(); code.Clear(); emailAttempt = null; }
			base.Dispose(disposing);
		}
	}
}
