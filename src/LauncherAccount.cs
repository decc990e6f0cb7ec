/*
 * Runs a loopback relay that reads a one-line JSON config from standard input and prints the port
 * it listens on. For each local connection it fetches a ticket and opens TLS to the configured
 * gateway. It then sends the ticket as a length-prefixed JSON frame, waits for a one-byte grant
 * and copies bytes both ways until either side closes. The rest builds WinForms account dialogs:
 * style factories, a focus-aware input border and a height-scaled brand header. A base dialog adds
 * a busy state and a session-expired event, and a role dialog validates a name and awaits a
 * caller-supplied creation function.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalriVo {
	/// <summary>Launcher-owned local proxy that keeps account secrets outside Minecraft.</summary>
	public static class AccountTunnel {
		/// <summary>
		/// Returns 2 when the config is missing, has no platform, fails IsPublicProfile, or any
		/// exception escapes setup or the accept loop, and returns 0 after an idle shutdown; the
		/// caller must write the config as a single line and read the port from the first output
		/// line.
		/// </summary>
		public static int Run() {
			try {
				TunnelConfig cfg = new JavaScriptSerializer().Deserialize<TunnelConfig>(Console.ReadLine());
				if (cfg == null || cfg.platform == null || !cfg.platform.IsPublicProfile) return 2;
				AccountClient api = new AccountClient(cfg.platform);
				// Port 0 lets the OS pick a free loopback port; the real number is read back from
				// LocalEndpoint.
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start(8);
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				Console.WriteLine(port);
				// Flushing matters because the parent reading the redirected pipe would otherwise
				// wait for the port line.
				Console.Out.Flush();
				DateTime last = DateTime.UtcNow;
				int active = 0;
				// Exit after three idle minutes, but never while a connection is still active.
				while (DateTime.UtcNow - last < TimeSpan.FromMinutes(3) || Volatile.Read(ref active) > 0) {
					// Polling Pending instead of blocking in Accept lets the loop re-check the
					// idle condition about every 100 ms.
					if (!listener.Pending()) { Thread.Sleep(100); continue; }
					TcpClient local = listener.AcceptTcpClient();
					// The counter rises before the work item is queued, so the loop cannot see
					// zero active connections between the accept and the worker start.
					Interlocked.Increment(ref active);
					last = DateTime.UtcNow;
					ThreadPool.QueueUserWorkItem(delegate {
						try {
							// A fresh ticket is requested per connection; if this or any later
							// step throws, the empty catch swallows it and the finally block still
							// closes the local socket.
							LaunchTicket ticket = api.Ticket(cfg.token, cfg.roleId);
							using (TcpClient remote = new TcpClient()) {
								remote.Connect(cfg.platform.gatewayHost, cfg.platform.gatewayPort);
								// The 15-second timeouts cover the handshake and the grant byte;
								// they are reset to 0 (no timeout) once relaying starts, because
								// game traffic may pause for long stretches.
								remote.ReceiveTimeout = 15000; remote.SendTimeout = 15000;
								SslStream tls;
								using (tls = new SslStream(remote.GetStream(), false,
									delegate(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
										// The default chain result in errors is not consulted; the
										// server is accepted only when CertificateMatches returns
										// true for the pinned certificateSha256 value.
										return AccountClient.CertificateMatches(cert, cfg.platform.certificateSha256);
									})) {
									tls.AuthenticateAsClient(cfg.platform.gatewayHost, null, SslProtocols.Tls12, false);
									byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { ticket = ticket.ticket }));
									// Builds a 4-byte big-endian length prefix: a 27-byte payload
									// becomes 00 00 00 1B, since HostToNetworkOrder swaps the int
									// on a little-endian host before GetBytes emits it in memory
									// order.
									byte[] len = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length));
									tls.Write(len, 0, 4); tls.Write(payload, 0, payload.Length); tls.Flush();
									// Any reply other than the byte 1, including end of stream
									// (-1), aborts this connection.
									if (tls.ReadByte() != 1) throw new IOException("未获得角色连接许可。");
									remote.ReceiveTimeout = 0; remote.SendTimeout = 0;
									NetworkStream game = local.GetStream();
									Exception copyError = null;
									// The background thread copies gateway to game and closes the
									// local socket when done, which ends game.CopyTo here; the
									// finally below closes remote so tls.CopyTo ends too, and the
									// join waits at most 1.5 seconds.
									Thread back = new Thread(delegate() {
										try { tls.CopyTo(game); } catch (Exception ex) { copyError = ex; }
										finally { try { local.Close(); } catch {} }
									});
									back.IsBackground = true; back.Start();
									try { game.CopyTo(tls); }
									finally { try { remote.Close(); } catch {} back.Join(1500); }
								}
							}
						} catch {}
						finally {
							// May repeat a close already done by the copy thread; refreshing last
							// restarts the three-minute idle window from when the connection
							// ended.
							local.Close();
							Interlocked.Decrement(ref active);
							last = DateTime.UtcNow;
						}
					});
				}
				// Reached only once no connection is active and three minutes passed since the
				// last accept or finish.
				listener.Stop();
				return 0;
			} catch {
				return 2;
			}
		}
	}

	/// <summary>
	/// Maps the shared chrome palette to dialog roles and builds consistently styled controls.
	/// </summary>
	internal static class AccountDialogStyle {
		// Account windows intentionally use the one light Harvest chrome palette.
		internal static readonly Color Background = LauncherChrome.Canvas;
		internal static readonly Color Surface = LauncherChrome.Panel;
		internal static readonly Color Field = LauncherChrome.Inset;
		internal static readonly Color Line = LauncherChrome.Rule;
		internal static readonly Color Text = LauncherChrome.Ink;
		internal static readonly Color Muted = LauncherChrome.Muted;
		internal static readonly Color Gold = LauncherChrome.Harvest;
		internal static readonly Color Accent = LauncherChrome.Focus;
		internal static readonly Color Error = LauncherChrome.Danger;

		/// <summary>
		/// Buttons are fixed at 142×44; primary ones get the primary tone, bold text and the
		/// Harvest ink colour, the rest a quiet tone with regular text.
		/// </summary>
		internal static Button Button(string label, bool primary) {
			return new ChromeButton {
				Text = label, AutoSize = false, Size = new Size(142, 44),
				Tone = primary ? ChromeTone.Primary : ChromeTone.Quiet,
				ForeColor = primary ? LauncherChrome.HarvestInk : Text,
				Font = new Font("Microsoft YaHei UI", 10F, primary ? FontStyle.Bold : FontStyle.Regular),
				Margin = new Padding(10, 0, 0, 0), Cursor = Cursors.Hand
			};
		}

		/// <summary>
		/// The box is borderless and docks to fill, because AccountInputBorder supplies the padding
		/// and the drawn frame.
		/// </summary>
		internal static TextBox Input(string name, string accessible, int max, bool secret = false) {
			return new TextBox {
				Name = name, AccessibleName = accessible, MaxLength = max, BorderStyle = BorderStyle.None,
				BackColor = Field, ForeColor = Text, Font = new Font("Microsoft YaHei UI", 12F),
				UseSystemPasswordChar = secret, Dock = DockStyle.Fill, Margin = Padding.Empty
			};
		}

		internal static Label Label(string text, bool muted) {
			return new Label { Text = text, AutoSize = true, ForeColor = muted ? Muted : Text,
				Font = new Font("Microsoft YaHei UI", 9.5F), Margin = Padding.Empty, Dock = DockStyle.Fill };
		}

		/// <summary>
		/// Stacks a 25 px label row, a 48 px bordered input row and, only when a hint is given, an
		/// auto-sized hint row; RowCount is set to 2 or 3 to match the row styles added.
		/// </summary>
		internal static Control FieldRow(string label, TextBox input, string hint = null) {
			TableLayoutPanel panel = new TableLayoutPanel {
				Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
				RowCount = string.IsNullOrEmpty(hint) ? 2 : 3, Margin = new Padding(0, 0, 0, 16)
			};
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
			panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
			panel.Controls.Add(Label(label, false), 0, 0);
			panel.Controls.Add(new AccountInputBorder(input), 0, 1);
			if (!string.IsNullOrEmpty(hint)) { panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				Label help = Label(hint, true); help.Font = new Font("Microsoft YaHei UI", 8.5F);
				help.Margin = new Padding(0, 7, 0, 0); panel.Controls.Add(help, 0, 2); }
			return panel;
		}
	}

	/// <summary>
	/// Wraps one text box and paints its frame, so the frame reflects the box's focus rather than
	/// the panel's.
	/// </summary>
	internal sealed class AccountInputBorder : Panel {
		private readonly TextBox input;
		internal AccountInputBorder(TextBox input) { this.input = input; Dock = DockStyle.Fill;
			BackColor = AccountDialogStyle.Field; Padding = new Padding(13, 10, 13, 8);
			Margin = Padding.Empty; Controls.Add(input);
			// Enter and Leave trigger a repaint so the frame colour and width track focus.
			input.Enter += delegate { Invalidate(); }; input.Leave += delegate { Invalidate(); };
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
		}
		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			// Focused boxes get a 2 px gold frame, others a 1 px line; drawing from (1,1) with
			// Width-3 keeps the thicker pen inside the client area, and Math.Max avoids negative
			// sizes when the panel is tiny.
			using (Pen pen = new Pen(input.Focused ? AccountDialogStyle.Gold : AccountDialogStyle.Line,
				input.Focused ? 2F : 1F))
				e.Graphics.DrawRectangle(pen, 1, 1, Math.Max(0, Width - 3), Math.Max(0, Height - 3));
		}
	}

	/// <summary>
	/// Positions its four children by hand, scaling a 114 px design to the current height.
	/// </summary>
	internal sealed class AccountBrandHeader : Panel {
		internal const int LayoutHeight = 114;
		private readonly Label brand;
		private readonly Label title;
		private readonly Label description;
		private readonly PictureBox mark;
		private readonly Bitmap logo;
		internal AccountBrandHeader(string heading, string detail) {
			Dock = DockStyle.Fill; Margin = Padding.Empty; BackColor = AccountDialogStyle.Background;
			logo = LauncherChrome.LoadPlatformLogo();
			mark = new PictureBox { Name = "launcher-brand-mark", Image = logo, SizeMode = PictureBoxSizeMode.Zoom, TabStop = false };
			brand = AccountDialogStyle.Label("鼓捣启动器", false); brand.Name = "launcher-brand-name";
			brand.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold); brand.Dock = DockStyle.None;
			brand.AutoSize = false; brand.TextAlign = ContentAlignment.MiddleLeft;
			title = AccountDialogStyle.Label(heading, false); title.Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold);
			title.Dock = DockStyle.None; title.AutoSize = false;
			description = AccountDialogStyle.Label(detail, true); description.Dock = DockStyle.None; description.AutoSize = false;
			Controls.Add(mark); Controls.Add(brand); Controls.Add(title); Controls.Add(description);
		}
		internal void SetCopy(string heading, string detail) { title.Text = heading; description.Text = detail; PerformLayout(); }
		protected override void OnLayout(LayoutEventArgs e) {
			base.OnLayout(e);
			// Layout can run before the constructor has assigned every child; description is
			// assigned last, so null means construction is unfinished.
			if (description == null) return;
			// At Height 114 the scale is 1 (34 px mark, text at 44); at Height 171 it is 1.5,
			// giving a 51 px mark, text at 66 and the title at y 64.
			float scale = Height / (float)LayoutHeight;
			int markSize = (int)(34F * scale), textLeft = (int)(44F * scale);
			mark.SetBounds(0, 0, markSize, markSize);
			brand.SetBounds(textLeft, 0, Math.Max(0, Width - textLeft), markSize);
			title.SetBounds(0, (int)(43F * scale), Width, (int)(40F * scale));
			description.SetBounds(0, (int)(84F * scale), Width, (int)(28F * scale));
		}
		protected override void Dispose(bool disposing) {
			// The header owns the loaded logo bitmap and frees it with itself.
			if (disposing && logo != null) logo.Dispose();
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Base for account dialogs: fixed header, scrolling body, status line and a right-aligned
	/// Submit/Cancel row; subclasses fill the body with AddBody and drive state through SetBusy and
	/// SetStatus.
	/// </summary>
	internal class AccountTaskDialog : Form {
		protected readonly TableLayoutPanel Body;
		protected readonly Label Status;
		protected readonly Button Submit;
		protected readonly Button Cancel;
		protected readonly AccountBrandHeader Header;
		protected bool Busy;
		private Action expired;
		internal bool PreviewMode;
		private readonly Icon launcherIcon;
		/// <summary>
		/// Custom accessors retry CompareExchange until the field is unchanged between read and
		/// write, so concurrent subscriptions do not overwrite each other.
		/// </summary>
		internal event Action SessionExpired { add { var handler = expired; Action action;
			do { action = handler; handler = Interlocked.CompareExchange(ref expired, action + value, action); }
			while (handler != action); } remove { var handler = expired; Action action;
			do { action = handler; handler = Interlocked.CompareExchange(ref expired, action - value, action); }
			while (handler != action); } }

		/// <summary>
		/// Preview mode shows the window without taking focus from the active window.
		/// </summary>
		protected override bool ShowWithoutActivation { get { return PreviewMode || base.ShowWithoutActivation; } }

		internal AccountTaskDialog(string windowTitle, string heading, string detail, string action, int height) {
			Text = windowTitle;
			Name = "AccountTaskDialog";
			ClientSize = new Size(520, height);
			launcherIcon = LauncherChrome.LoadPlatformIcon();
			Icon = launcherIcon;
			MinimumSize = new Size(380, 300);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			BackColor = AccountDialogStyle.Background;
			ForeColor = AccountDialogStyle.Text;
			Font = new Font("Microsoft YaHei UI", 9.5F);
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			TableLayoutPanel root = new TableLayoutPanel {
				Dock = DockStyle.Fill, Padding = new Padding(26, 20, 26, 20), Margin = Padding.Empty,
				ColumnCount = 1, RowCount = 4, BackColor = AccountDialogStyle.Background
			};
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, AccountBrandHeader.LayoutHeight));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
			Header = new AccountBrandHeader(heading, detail);
			root.Controls.Add(Header, 0, 0);
			Panel bodyView = new Panel {
				Name = "account-body-viewport", Dock = DockStyle.Fill, AutoScroll = true,
				Margin = new Padding(0, 4, 0, 0)
			};
			Body = new TableLayoutPanel {
				Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = Padding.Empty,
				Padding = new Padding(0, 0, 2, 0)
			};
			Body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			bodyView.Controls.Add(Body);
			root.Controls.Add(bodyView, 0, 1);
			Status = AccountDialogStyle.Label("", true);
			Status.Name = "dialog-status"; Status.AutoSize = false; Status.AccessibleName = "操作状态";
			Status.Padding = new Padding(0, 9, 0, 3);
			root.Controls.Add(Status, 0, 2);
			FlowLayoutPanel actions = new FlowLayoutPanel {
				Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
				WrapContents = false, Margin = Padding.Empty
			};
			Submit = AccountDialogStyle.Button(action, true); Submit.Name = "dialog-submit";
			Cancel = AccountDialogStyle.Button("取消", false); Cancel.Name = "dialog-cancel";
			Cancel.DialogResult = DialogResult.Cancel;
			actions.Controls.Add(Submit); actions.Controls.Add(Cancel);
			root.Controls.Add(actions, 0, 3);
			Controls.Add(root);
			AcceptButton = Submit; CancelButton = Cancel;
			// While Busy, every close request is refused, so an awaited operation cannot be left
			// running against a closed form.
			FormClosing += delegate(Object sender, FormClosingEventArgs e) {
				if (Busy) e.Cancel = true;
			};
			// After the first show, the height is clamped to the screen's working area minus 32 px
			// so the buttons stay reachable.
			Shown += delegate { Rectangle workingArea = Screen.FromControl(this).WorkingArea;
				if (Height > workingArea.Height - 32) Height = workingArea.Height - 32; };
		}

		/// <summary>
		/// Each call appends one auto-sized row below the previous content.
		/// </summary>
		protected void AddBody(Control control) {
			int row = Body.RowCount;
			Body.RowCount++;
			Body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			Body.Controls.Add(control, 0, row);
		}
		/// <summary>
		/// Handles only SessionExpiredException on a live form; Busy is cleared first because the
		/// FormClosing handler would otherwise cancel Close, and the handler list is copied to a
		/// local before invoking.
		/// </summary>
		protected bool HandleSessionFailure(Exception error) {
			if (!(error is SessionExpiredException) || IsDisposed) return false;
			Busy = false; Action action = expired; if (action != null) action(); Close(); return true;
		}
		protected void SetStatus(string text, bool error = false) {
			Status.ForeColor = error ? AccountDialogStyle.Error : AccountDialogStyle.Muted;
			Status.Text = text;
		}
		/// <summary>
		/// Disables both buttons and the body together and swaps the Submit caption, so the action
		/// label doubles as progress text.
		/// </summary>
		protected void SetBusy(bool value, string action) {
			Busy = value; Submit.Enabled = !value; Cancel.Enabled = !value;
			Body.Enabled = !value; Submit.Text = action; UseWaitCursor = value;
		}
		protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); LauncherChrome.ApplyCaptionColors(Handle); }
		protected override void OnSystemColorsChanged(EventArgs e) { base.OnSystemColorsChanged(e); if (IsHandleCreated) LauncherChrome.ApplyCaptionColors(Handle); }
		protected override void Dispose(bool disposing) { base.Dispose(disposing);
			if (disposing && launcherIcon != null) launcherIcon.Dispose(); }
	}

	/// <summary>
	/// Collects a role name and hands it to the supplied create function; on success CreatedRole is
	/// set and the dialog closes with OK.
	/// </summary>
	internal sealed class RoleCreateDialog : AccountTaskDialog {
		internal readonly TextBox RoleName;
		private readonly Func<string, Task<GameRole>> create;
		public GameRole CreatedRole { get; private set; }

		internal RoleCreateDialog(Func<string, Task<GameRole>> create, string owner)
			: base("方块英语 · 创建角色", "创建你的 MC 角色", "新角色会保留独立的背包、装备和位置。", "创建角色", 460) {
			this.create = create;
			Label ownerLabel = AccountDialogStyle.Label("所属账号  " + owner, false); ownerLabel.Name = "role-owner";
			ownerLabel.AutoSize = false; ownerLabel.Height = 43; ownerLabel.Padding = new Padding(12, 10, 12, 8);
			ownerLabel.BackColor = AccountDialogStyle.Surface; ownerLabel.Margin = new Padding(0, 0, 0, 21);
			ownerLabel.AutoEllipsis = true; AddBody(ownerLabel);
			RoleName = AccountDialogStyle.Input("role-name", "新角色名称", 16, false);
			AddBody(AccountDialogStyle.FieldRow("角色名称", RoleName, "例如 builder_01；1–16 位英文字母、数字或下划线。"));
			SetStatus("创建后加入当前账号的角色列表，名称不能随意修改。", false);
			// The async handler awaits SubmitAsync, which catches its own exceptions, so errors
			// surface in the status line.
			Submit.Click += async delegate { await SubmitAsync(); };
			Shown += delegate { if (!PreviewMode) RoleName.Focus(); };
		}

		internal async Task SubmitAsync() {
			// Ignores re-entry, for example Enter pressed again while a creation is pending.
			if (Busy) return;
			string name = RoleName.Text.Trim();
			// \A and \z anchor the whole trimmed string (\z also rejects a trailing newline that $
			// would allow): "builder_01" passes, while "my role" or a 17-character name fails.
			if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_]{1,16}\z")) {
				SetStatus("请填写 1–16 位英文字母、数字或下划线。", true); RoleName.Focus(); return; }
			SetBusy(true, "正在创建…"); SetStatus("正在为此账号创建角色，请稍候。", false);
			try {
				CreatedRole = await create(name);
				// Busy must be false before Close, or the FormClosing handler would cancel it.
				SetBusy(false, "创建角色"); DialogResult = DialogResult.OK; Close();
			} catch (Exception error) {
				// A session failure closes the dialog via the event; any other error keeps it open
				// with the message shown.
				if (HandleSessionFailure(error)) return;
				SetBusy(false, "创建角色"); SetStatus(error.Message, true); RoleName.Focus();
			}
		}
	}
}
