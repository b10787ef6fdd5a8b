/*
 * Runs a tray-resident download manager that takes download requests from browsers as window
 * messages and queues them in a grid. It downloads one file at a time on a background thread,
 * using functions exported by a native DLL. A 500 ms timer drives the queue: it polls progress
 * from the DLL, marks finished rows, and starts the next waiting row by putting its path and URL
 * into volatile fields that the thread reads. On exit, rows still waiting, canceled or downloading
 * are saved to an XML file, and the next start reads them back into the queue. A named mutex stops
 * a second instance from running.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using System.Threading;

namespace FenbeRel
{
	/// <summary>
	/// Grid columns are used by index throughout: 0 is the local file path, 1 is the status text
	/// ("대기", "다운로드중", "취소", "완료"), and 2 is the hidden URL.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		// import WebFileDownloader.dll
		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpLibFileName);
		/// <summary>
		/// Handles are passed as int, so callers convert with hModule.ToInt32().
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern IntPtr GetProcAddress(int hModule, [MarshalAs(UnmanagedType.LPStr)]string lpProcName);
		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(int hModule);
		
		/// <summary>
		/// These signatures must match the DLL exports exactly. FileDownload blocks until the
		/// transfer ends, and DoDownload treats a return of -1 as failure.
		/// </summary>
		private delegate int FileDownload([MarshalAs(UnmanagedType.LPTStr)]string strFileUrl, [MarshalAs(UnmanagedType.LPTStr)]string strFileName);
		/// <summary>
		/// The result is used directly as a percentage: 100 counts as finished, and the value is
		/// assigned to a ProgressBar with the default 0–100 range.
		/// </summary>
		private delegate int GetProgress();
		private delegate void CancelDownload();

		/// <summary>
		/// WM_USER carries wParam 1000 to toggle the window and 1001 to exit; see WndProc.
		/// </summary>
		private const int WM_USER = 1024; // custom window message
		private const int WM_COPYDATA = 0x004A; // Receive data by web browser
		
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem tsmiFileGroup;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.DataGridView gvDownloadList;
		private System.Windows.Forms.Label lblDownloadingFile;
		private System.Windows.Forms.DataGridViewTextBoxColumn clFileName;
		private System.Windows.Forms.DataGridViewTextBoxColumn clStatus;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenuStrip cmsNotification;
		private System.Windows.Forms.ToolStripMenuItem cmsiClose;
		private System.Windows.Forms.ToolStripMenuItem cmsiOpen;
		private System.Windows.Forms.ToolStripMenuItem tsmiFileOpen;
		private System.Windows.Forms.ToolStripMenuItem tsmiFileDelete;
		private System.Windows.Forms.ToolStripMenuItem tsmiExit;
		private System.Windows.Forms.ToolStripMenuItem 다운로드ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem tsmiCancelDownload;
		private System.Windows.Forms.ToolStripMenuItem tsmiResumeDownload;
		private System.Windows.Forms.DataGridViewTextBoxColumn clDownloadUrl;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Panel panel5;
		private System.Windows.Forms.ProgressBar pbDownloadPercent;
		private System.Windows.Forms.Panel panel4;
		private System.Windows.Forms.Label lblPercent;
		private System.Windows.Forms.Timer tmrDataChange;

		/// <summary>
		/// These fields are shared between the UI thread (timer, menu handlers) and the download
		/// thread, so they are volatile.
		/// </summary>
		private volatile bool _downloading = false;
		private volatile string _fileName;
		private volatile string _fileUrl;
		private volatile int _progress;
		private volatile bool _downloadError = false;

		/// <summary>
		/// This handle stays loaded for the life of the process so the cancelDownload and
		/// getProgress delegates remain callable. DoDownload takes its own reference.
		/// </summary>
		private IntPtr hModule;
		private IntPtr funcPtrCancelDownload;
		private IntPtr funcPtrProgress;
		private CancelDownload cancelDownload;
		private GetProgress getProgress;
		private Thread downloadThread;
		private ThreadStart downloadThreadStart;
		/// <summary>
		/// Kept in a field only to hold the named mutex while the form is alive.
		/// </summary>
		private Mutex mutex;

		public Form1()
		{
			// Windows Form 디자이너 지원을 위해 필요합니다.
			InitializeComponent();

			
			// 윈도우 비스타 이상에서는 관리자 권한으로 실행되므로,
			// 인터넷 익스플로어나 파폭의 WM_COPYDATA 또는 커스텀 윈도우 메시지가 필터링되지 않도록 해준다.
			OperatingSystem os = Environment.OSVersion;
			// Major version 6 and above have message filtering between privilege levels, so both
			// messages are explicitly allowed; flag 1 adds a message to the filter.
			if ((os.Version.Major >= 6))
			{
				try 
				{
					Form1.ChangeWindowMessageFilter(WM_USER, 1);
					Form1.ChangeWindowMessageFilter(WM_COPYDATA, 1);

				} 
				catch(Exception ex) 
				{
					Trace.WriteLine(ex.Message);
				}
			}
		}

		[DllImport("user32.dll")]
		private static extern bool ChangeWindowMessageFilter(int _Msg, int _Flag);   
		
		/// <summary>
		/// 사용 중인 모든 리소스를 정리합니다.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// Mono의 NotifyIcon은 components에 들어가지 않으므로 따로 정리함(종료 후 트레이 아이콘 정리 오류 방지).
				notifyIcon1.Dispose();
			}
			base.Dispose( disposing );
		}
		
		#region Windows Form 디자이너에서 생성한 코드
		/// <summary>
		/// 디자이너 지원에 필요한 메서드입니다.
		/// 이 메서드의 내용을 코드 편집기로 수정하지 마십시오.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.tsmiFileGroup = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiFileOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiFileDelete = new System.Windows.Forms.ToolStripMenuItem();
			this.다운로드ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiCancelDownload = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiResumeDownload = new System.Windows.Forms.ToolStripMenuItem();
			this.tsmiExit = new System.Windows.Forms.ToolStripMenuItem();
			this.panel1 = new System.Windows.Forms.Panel();
			this.gvDownloadList = new System.Windows.Forms.DataGridView();
			this.clFileName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.clStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.clDownloadUrl = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.panel2 = new System.Windows.Forms.Panel();
			this.panel3 = new System.Windows.Forms.Panel();
			this.panel5 = new System.Windows.Forms.Panel();
			this.pbDownloadPercent = new System.Windows.Forms.ProgressBar();
			this.panel4 = new System.Windows.Forms.Panel();
			this.lblPercent = new System.Windows.Forms.Label();
			this.lblDownloadingFile = new System.Windows.Forms.Label();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.cmsNotification = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.cmsiOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.cmsiClose = new System.Windows.Forms.ToolStripMenuItem();
			this.tmrDataChange = new System.Windows.Forms.Timer(this.components);
			this.menuStrip1.SuspendLayout();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.gvDownloadList)).BeginInit();
			this.panel2.SuspendLayout();
			this.panel3.SuspendLayout();
			this.panel5.SuspendLayout();
			this.panel4.SuspendLayout();
			this.cmsNotification.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiFileGroup,
            this.다운로드ToolStripMenuItem,
            this.tsmiExit});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(512, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			this.menuStrip1.MenuActivate += new System.EventHandler(this.menuStrip1_MenuActivate);
			// 
			// tsmiFileGroup
			// 
			this.tsmiFileGroup.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiFileOpen,
            this.tsmiFileDelete});
			this.tsmiFileGroup.Name = "tsmiFileGroup";
			this.tsmiFileGroup.Size = new System.Drawing.Size(43, 20);
			this.tsmiFileGroup.Text = "파일";
			// 
			// tsmiFileOpen
			// 
			this.tsmiFileOpen.Enabled = false;
			this.tsmiFileOpen.Name = "tsmiFileOpen";
			this.tsmiFileOpen.Size = new System.Drawing.Size(138, 22);
			this.tsmiFileOpen.Text = "동영상 열기";
			this.tsmiFileOpen.Click += new System.EventHandler(this.tsmiFileOpen_Click);
			// 
			// tsmiFileDelete
			// 
			this.tsmiFileDelete.Enabled = false;
			this.tsmiFileDelete.Name = "tsmiFileDelete";
			this.tsmiFileDelete.Size = new System.Drawing.Size(138, 22);
			this.tsmiFileDelete.Text = "목록 삭제";
			this.tsmiFileDelete.Click += new System.EventHandler(this.tsmiFileDelete_Click);
			// 
			// 다운로드ToolStripMenuItem
			// 
			this.다운로드ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiCancelDownload,
            this.tsmiResumeDownload});
			this.다운로드ToolStripMenuItem.Name = "다운로드ToolStripMenuItem";
			this.다운로드ToolStripMenuItem.Size = new System.Drawing.Size(67, 20);
			this.다운로드ToolStripMenuItem.Text = "다운로드";
			// 
			// tsmiCancelDownload
			// 
			this.tsmiCancelDownload.Enabled = false;
			this.tsmiCancelDownload.Name = "tsmiCancelDownload";
			this.tsmiCancelDownload.Size = new System.Drawing.Size(162, 22);
			this.tsmiCancelDownload.Text = "다운로드 취소";
			this.tsmiCancelDownload.Click += new System.EventHandler(this.tsmiCancelDownload_Click);
			// 
			// tsmiResumeDownload
			// 
			this.tsmiResumeDownload.Enabled = false;
			this.tsmiResumeDownload.Name = "tsmiResumeDownload";
			this.tsmiResumeDownload.Size = new System.Drawing.Size(162, 22);
			this.tsmiResumeDownload.Text = "다운로드 재시작";
			this.tsmiResumeDownload.Click += new System.EventHandler(this.tsmiResumeDownload_Click);
			// 
			// tsmiExit
			// 
			this.tsmiExit.Name = "tsmiExit";
			this.tsmiExit.Size = new System.Drawing.Size(43, 20);
			this.tsmiExit.Text = "종료";
			this.tsmiExit.Click += new System.EventHandler(this.cmsiClose_Click);
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add(this.gvDownloadList);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 24);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(512, 242);
			this.panel1.TabIndex = 1;
			// 
			// gvDownloadList
			// 
			this.gvDownloadList.AllowUserToAddRows = false;
			this.gvDownloadList.AllowUserToDeleteRows = false;
			this.gvDownloadList.AllowUserToResizeRows = false;
			this.gvDownloadList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.gvDownloadList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.clFileName,
            this.clStatus,
            this.clDownloadUrl});
			this.gvDownloadList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gvDownloadList.Location = new System.Drawing.Point(0, 0);
			this.gvDownloadList.MultiSelect = false;
			this.gvDownloadList.Name = "gvDownloadList";
			this.gvDownloadList.ReadOnly = true;
			this.gvDownloadList.RowHeadersVisible = false;
			this.gvDownloadList.RowTemplate.Height = 23;
			this.gvDownloadList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.gvDownloadList.Size = new System.Drawing.Size(508, 238);
			this.gvDownloadList.TabIndex = 0;
			this.gvDownloadList.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gvDownloadList_CellDoubleClick);
			// 
			// clFileName
			// 
			this.clFileName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.clFileName.HeaderText = "파일명";
			this.clFileName.Name = "clFileName";
			this.clFileName.ReadOnly = true;
			this.clFileName.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.clFileName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			// 
			// clStatus
			// 
			this.clStatus.HeaderText = "상태";
			this.clStatus.Name = "clStatus";
			this.clStatus.ReadOnly = true;
			this.clStatus.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.clStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.clStatus.Width = 80;
			// 
			// clDownloadUrl
			// 
			this.clDownloadUrl.HeaderText = "다운로드 주소";
			this.clDownloadUrl.Name = "clDownloadUrl";
			this.clDownloadUrl.ReadOnly = true;
			this.clDownloadUrl.Visible = false;
			// 
			// panel2
			// 
			this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel2.Controls.Add(this.panel3);
			this.panel2.Controls.Add(this.lblDownloadingFile);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel2.Location = new System.Drawing.Point(0, 197);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(512, 69);
			this.panel2.TabIndex = 2;
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this.panel5);
			this.panel3.Controls.Add(this.panel4);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel3.Location = new System.Drawing.Point(0, 37);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(508, 28);
			this.panel3.TabIndex = 3;
			// 
			// panel5
			// 
			this.panel5.Controls.Add(this.pbDownloadPercent);
			this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel5.Location = new System.Drawing.Point(0, 0);
			this.panel5.Name = "panel5";
			this.panel5.Size = new System.Drawing.Size(448, 28);
			this.panel5.TabIndex = 1;
			// 
			// pbDownloadPercent
			// 
			this.pbDownloadPercent.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pbDownloadPercent.Location = new System.Drawing.Point(0, 0);
			this.pbDownloadPercent.Name = "pbDownloadPercent";
			this.pbDownloadPercent.Size = new System.Drawing.Size(448, 28);
			this.pbDownloadPercent.TabIndex = 5;
			// 
			// panel4
			// 
			this.panel4.Controls.Add(this.lblPercent);
			this.panel4.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel4.Location = new System.Drawing.Point(448, 0);
			this.panel4.Name = "panel4";
			this.panel4.Size = new System.Drawing.Size(60, 28);
			this.panel4.TabIndex = 0;
			// 
			// lblPercent
			// 
			this.lblPercent.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.lblPercent.AutoSize = true;
			this.lblPercent.Location = new System.Drawing.Point(6, 9);
			this.lblPercent.Name = "lblPercent";
			this.lblPercent.Size = new System.Drawing.Size(21, 12);
			this.lblPercent.TabIndex = 7;
			this.lblPercent.Text = "0%";
			// 
			// lblDownloadingFile
			// 
			this.lblDownloadingFile.AutoSize = true;
			this.lblDownloadingFile.Location = new System.Drawing.Point(10, 10);
			this.lblDownloadingFile.MaximumSize = new System.Drawing.Size(488, 12);
			this.lblDownloadingFile.Name = "lblDownloadingFile";
			this.lblDownloadingFile.Size = new System.Drawing.Size(0, 12);
			this.lblDownloadingFile.TabIndex = 2;
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenuStrip = this.cmsNotification;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "zalrovex 다운로드 매니저";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.DoubleClick += new System.EventHandler(this.cmsiOpen_Click);
			// 
			// cmsNotification
			// 
			this.cmsNotification.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmsiOpen,
            this.cmsiClose});
			this.cmsNotification.Name = "cmsNotification";
			this.cmsNotification.Size = new System.Drawing.Size(99, 48);
			// 
			// cmsiOpen
			// 
			this.cmsiOpen.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold);
			this.cmsiOpen.Name = "cmsiOpen";
			this.cmsiOpen.Size = new System.Drawing.Size(98, 22);
			this.cmsiOpen.Text = "열기";
			this.cmsiOpen.Click += new System.EventHandler(this.cmsiOpen_Click);
			// 
			// cmsiClose
			// 
			this.cmsiClose.Name = "cmsiClose";
			this.cmsiClose.Size = new System.Drawing.Size(98, 22);
			this.cmsiClose.Text = "종료";
			this.cmsiClose.Click += new System.EventHandler(this.cmsiClose_Click);
			// 
			// tmrDataChange
			// 
			this.tmrDataChange.Tick += new System.EventHandler(this.tmrDataChange_Tick);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(512, 266);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.menuStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(520, 300);
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "FenbeRel";
			this.TopMost = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.gvDownloadList)).EndInit();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.panel3.ResumeLayout(false);
			this.panel5.ResumeLayout(false);
			this.panel4.ResumeLayout(false);
			this.panel4.PerformLayout();
			this.cmsNotification.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		// 인터넷 익스플로어와 파이 폭스에 의해 보내지는 데이타를 받는다.
		// WM_COPYDATA는 인터넷에서 다운로드 요청하는 빈도에 따라서 처리가 느려질 수 있기 때문에
		// WM_USER 메시지를 추가해서 인터넷 익스플로어와 파이 폭스의 빈번한 새로운 다운로드 요청에 따른 처리 속도 문제를 해결하려고 하였다.
		struct COPYDATASTRUCT 
		{
			/// <summary>
			/// Only lpData is read. The sender must pass a null-terminated ANSI string, because
			/// cbData is never checked.
			/// </summary>
			public IntPtr dwData;
			public int cbData;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpData;
		}

		[PermissionSet(SecurityAction.Demand, Name="FullTrust")]
		protected override void WndProc(ref Message m)
		{
			switch(m.Msg)
			{
				case WM_COPYDATA :
					Trace.WriteLine("WM_COPYDATA recieved.");
					// Copies the unmanaged structure that lParam points to into a managed value.
					COPYDATASTRUCT recvStruct = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
					Trace.WriteLine(recvStruct.lpData, "WM_COPYDATA");
					// Only wParam 1001 queues a file; the payload is "name|url" or
					// "title|extension|url" (see AddDownloadFile). Any other wParam is only
					// traced.
					if(m.WParam.ToInt32() == 1001)
					{
						// 툴바에서 보낸 WM_COPYDATA 메시지면 파일 다운로드 목록에 추가
						AddDownloadFile(recvStruct.lpData);
					}
					break;
				case WM_USER :
					Trace.WriteLine("Message recieved : " + m.WParam + "-" + m.LParam);
					// 윈도우 메시지 매개 변수 값이 1000이면 창 보이기/숨기기
					if(m.WParam.ToInt32() == 1000)
					{
						// Normal means the window is visible, so it is hidden; minimized or hidden
						// windows are shown.
						if(this.WindowState != FormWindowState.Normal)
							ShowWindow();
						else 
							HideWindow();
					}
					// 넘겨 받은 값이 1001(종료 명령)이면
					if(m.WParam.ToInt32() == 1001)
					{
						// Goes through the same exit path as the menu, including the confirmation
						// prompt while a download runs.
						this.cmsiClose.PerformClick();
					}
					break;
			}
			// Every message, handled or not, still reaches the base handler.
			base.WndProc(ref m);
		}

		/// <summary>
		/// Order matters: stop the native transfer, then save unfinished rows (a row still marked
		/// "다운로드중" is saved so it restarts next time), then delete partial files, and finally
		/// Application.Exit, whose ApplicationExitCall reason lets FormClosing close the form.
		/// </summary>
		private void cmsiClose_Click(object sender, System.EventArgs e)
		{
			// 다운로드가 진행되고 있으면 다운로드를 취소함.
			if(downloadThread.IsAlive)
			{
				DialogResult result;
				result = MessageBox.Show("다운로드 중인 파일이 있습니다.\n프로그램이 실행되면 다운로드가 자동으로 재시작됩니다.\n종료하시겠습니까?", "zalrovex 다운로드 매니저 종료", MessageBoxButtons.OKCancel);
				if(result == DialogResult.Cancel)
					return;

				cancelDownload();
				downloadThread.Abort();
			}

			SaveUnfinishedJob();
			DeleteCanceledFile();

			Application.Exit();
		}

		private void ShowWindow()
		{
			this.WindowState = FormWindowState.Normal;
			this.ShowInTaskbar = true;
			// The fixed 520×300 size matches the bottom-right placement computed in Form1_Load.
			this.Width = 520;
			this.Height = 300;
			this.Show();
			this.Activate();

		}

		private void HideWindow()
		{
			this.Hide();
			this.ShowInTaskbar = false;
			this.WindowState = FormWindowState.Minimized;
		}

		private void cmsiOpen_Click(object sender, System.EventArgs e)
		{
			ShowWindow();
		}

		/// <summary>
		/// Only shutdown and Application.Exit actually close the form; any other reason, such as
		/// the title-bar close button, is cancelled and the window just hides to the tray.
		/// </summary>
		private void Form1_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			CloseReason reason =  e.CloseReason;

			switch(reason)
			{
				case CloseReason.WindowsShutDown :
				case CloseReason.ApplicationExitCall :
					// 윈도우 종료(로그오프)나 프로그램 업데이트로 인해서 다운로드매니저를 강제 종료하는 경우
					if(downloadThread.IsAlive)
					{
						// 다운로드 중지
						cancelDownload();
						downloadThread.Abort();
					}
					break;
				default :
					e.Cancel = true;
					HideWindow();
					break;
			}
		}

		// 취소된 다운로드 파일 삭제(부분만 다운받은 파일 삭제)
		private void DeleteCanceledFile()
		{
			bool success = false;
			int count = 0;
			// Deletes the file at column 0 for rows still marked "다운로드중". A failed delete is
			// retried after a 500 ms pause while count is at most 5, so there are at most six
			// failed attempts.
			for(int i = 0; i < this.gvDownloadList.Rows.Count; i++)
			{
				if(this.gvDownloadList.Rows[i].Cells[1].Value.Equals("다운로드중"))
				{
					while((!success) && (count <= 5))
					{
						try
						{
							File.Delete(this.gvDownloadList.Rows[i].Cells[0].Value.ToString());
							success = true;
						} 
						catch 
						{
							success = false;
							count++;
							Thread.Sleep(500);
						}
					}
				}
			}
		}

		// XML형식으로 파일로 저장
		private void SaveUnfinishedJob()
		{
			string strPath;
			// Saves to a subfolder of the user's Personal (Documents) folder. Each save overwrites
			// the previous file.
			strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SynonoToolbar");
			// A null encoding makes the writer use UTF-8.
			XmlTextWriter xtWriter = new XmlTextWriter(strPath + "\\UnfinishedJob.xml", null);

			Trace.WriteLine(strPath + "\\UnfinishedJob.xml", "Save");
			
			try
			{
				xtWriter.Formatting = Formatting.Indented;
				xtWriter.WriteStartDocument();
				xtWriter.WriteComment("Unfinished lists of downloading.");

				xtWriter.WriteStartElement("DownloadLists");
				
				for(int i = 0; i < this.gvDownloadList.Rows.Count; i++)
				{
					// 완료, 실패된 정보 삭제
					Trace.WriteLine(this.gvDownloadList.Rows[i].Cells[1].Value.ToString());
					// Keeps waiting, canceled and in-progress rows; completed rows are not
					// written, so they do not come back after a restart.
					if(this.gvDownloadList.Rows[i].Cells[1].Value.Equals("대기") || this.gvDownloadList.Rows[i].Cells[1].Value.Equals("취소") || this.gvDownloadList.Rows[i].Cells[1].Value.Equals("다운로드중"))
					{
						xtWriter.WriteStartElement("Download");
						
						xtWriter.WriteStartElement("FileName");
						// CDATA lets paths and URLs containing characters such as & or < be stored
						// without escaping.
						xtWriter.WriteCData(this.gvDownloadList.Rows[i].Cells[0].Value.ToString());
						xtWriter.WriteEndElement();

						xtWriter.WriteStartElement("FileUrl");
						xtWriter.WriteCData(this.gvDownloadList.Rows[i].Cells[2].Value.ToString());
						xtWriter.WriteEndElement();

						xtWriter.WriteEndElement();
					}
				}
				
				// Closes every element still open, including DownloadLists.
				xtWriter.WriteEndDocument();
			} 
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message, "SaveUnfinishedJob");
			} 
			finally
			{
				xtWriter.Close();
			}
		}

		// XML형식으로 데이타 불러옴
		private void LoadUnfinishedJob()
		{
			// Reads the same path SaveUnfinishedJob writes. If the file is missing or unreadable,
			// the exception is traced and the grid stays as it was.
			XmlTextReader xtReader = new XmlTextReader(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SynonoToolbar") + "\\UnfinishedJob.xml");
			// Setting no resolver means external DTDs and entities in the file are never fetched.
			xtReader.XmlResolver = null;

			Trace.WriteLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SynonoToolbar") + "\\UnfinishedJob.xml", "Load");

			try
			{
				// The first Read moves past the XML declaration. Each loop pass then jumps to the
				// next Download element and stops when none remain.
				xtReader.Read();

				while(xtReader.Read())
				{
					//<Download>
					if(xtReader.ReadToFollowing("Download") == false)
						break;

					//<FileName>
					xtReader.ReadToFollowing("FileName");
					// Returns the text of the CDATA section and moves the reader past the element.
					string strFilename = xtReader.ReadElementContentAsString();
					Trace.WriteLine(strFilename, "Load");

					//<FileUrl>
					xtReader.ReadToFollowing("FileUrl");
					string strFileUrl = xtReader.ReadElementContentAsString();
					
					// Rejoining with '|' yields the two-part form, so restored rows go straight
					// into the grid as "대기" with no save dialog. A '|' inside a saved path or URL
					// would change the part count.
					AddDownloadFile(strFilename + "|" + strFileUrl);
				}
			} 
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
			}
			finally 
			{
				xtReader.Close();
			}
		}

		/// <summary>
		/// Runs once at startup. It claims the single-instance mutex, positions the window, binds
		/// the DLL functions, restores saved jobs, and only then starts the timer.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			// 창 핸들이 다시 만들어지면서 Load가 다시 발생해도 한 번만 실행되도록 함.
			this.Load -= new System.EventHandler(this.Form1_Load);

			// 동영상 파일 다운로드 쓰레드 역할을 하는 간단한 함수 호출하게 함.
			downloadThreadStart = new ThreadStart(DoDownload);
			
			// An unstarted thread, so IsAlive is false in the close handlers before any download
			// has begun.
			downloadThread = new Thread(downloadThreadStart);

			// Only createdNew matters; the mutex is released at once but stays created while this
			// process holds the object.
			bool createdNew;
			// 폼이 살아 있는 동안 뮤텍스가 수거되지 않도록 필드에 둠.
			mutex = new Mutex(true, "FenbeRel", out createdNew);

			if(createdNew)
			{
				mutex.ReleaseMutex();

				// 윈도우창 위치를 화면 오른쪽 하단에 위치하도록 함.
				Screen[] screens = Screen.AllScreens;

				// Places the window at the bottom-right of the primary screen, 40 px above the
				// bottom. For example, on 1920×1080 Top = 1080 − 300 − 40 = 740 and Left = 1920 −
				// 520 = 1400.
				for(int i=0; i <= screens.GetUpperBound(0); i++)
				{
					if(screens[i].Primary == true)
					{
						Rectangle screen = screens[i].Bounds;
						this.Top = screen.Height - 300 - 40;
						this.Left = screen.Width - 520;
					}
				}

				// Dll을 Load하여 CancelDownload, GetProgress 함수를 사용하게 함.
				hModule = LoadLibrary("WebFileDownloader.dll");
				
				// Without the DLL, nothing can download, so the app exits once loading has
				// finished.
				if( hModule == IntPtr.Zero)
				{
					Trace.WriteLine("WebFileDownloader.dll을 로드하지 못했습니다.");
					// Load 도중에 폼을 닫지 않도록 창이 뜬 뒤에 종료
					this.BeginInvoke(new MethodInvoker(Application.Exit));
					return;
				}
				
				funcPtrCancelDownload = GetProcAddress(hModule.ToInt32(), "CancelDownload");
				funcPtrProgress = GetProcAddress(hModule.ToInt32(), "GetProgress");
				
				cancelDownload = (CancelDownload)Marshal.GetDelegateForFunctionPointer(funcPtrCancelDownload, typeof(CancelDownload));
				getProgress = (GetProgress)Marshal.GetDelegateForFunctionPointer(funcPtrProgress, typeof(GetProgress));

				// 다운로드가 완료되지 않은 파일들을 불러옴
				LoadUnfinishedJob();

				// The second instance never reaches this, so it never polls or downloads.
				tmrDataChange.Interval = 500;
				tmrDataChange.Enabled = true;
			} 
			else 
			{
				// 다운로드 매니저가 이미 실행중이면 프로그램 종료
				this.BeginInvoke(new MethodInvoker(Application.Exit));
			}
		}

		// 데이타 변화
		private void tmrDataChange_Tick(object sender, System.EventArgs e)
		{
			try
			{
				// Processes pending messages first, such as queued WM_COPYDATA requests, before
				// the queue is examined.
				Application.DoEvents();

				// This may set _downloading to false when progress reaches 100, so the same tick
				// can go on to start the next waiting row.
				UpdateProgress();

				// 현재 다운로드 중이지 않거나
				// 다운로드 도중 에러가 발생하면
				if(!_downloading || _downloadError)
				{
					// Runs when idle or after a failure: it clears the shared fields, then either
					// handles the error or picks the next job.
					_fileName = "";
					_fileUrl = "";
					_progress = 0;

					// 다운로드 정보 표시 영역 초기화
					_downloading = false;
					ResetInfoArea();

					for(int i = 0; i < this.gvDownloadList.RowCount; i++)
					{
						// 다운로드 도중 오류가 발생했으면
						if(_downloadError && this.gvDownloadList.Rows[i].Cells[1].Value.ToString().Equals("다운로드중"))
						{
							// On failure, the running row becomes "취소" and the tick ends. The next
							// waiting row starts on a later tick, because the error flag blocks
							// the second branch in this pass.
							this.gvDownloadList.Rows[i].Cells[1].Value = "취소";
							_downloadError = false;
							break;
						}

						// 오류가 난 다운로드중 항목을 먼저 취소로 바꾼 뒤에 대기 항목을 시작함
						if(!_downloadError && this.gvDownloadList.Rows[i].Cells[1].Value.ToString().Equals("대기"))
						{
							// Rows start in grid order, so the first "대기" row wins. The fields are
							// set before Start so the thread reads this job.
							_fileName = this.gvDownloadList.Rows[i].Cells[0].Value.ToString();
							_fileUrl = this.gvDownloadList.Rows[i].Cells[2].Value.ToString();
							_progress = 0;
							this.gvDownloadList.Rows[i].Cells[1].Value = "다운로드중";
							_downloading = true;
							// A finished Thread cannot be restarted, so a new one is created
							// around the same ThreadStart.
							downloadThread = new Thread(downloadThreadStart);
							downloadThread.Start();
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// Returns 1 for a two- or three-part payload, even if the save dialog is cancelled, and 0
		/// for any other part count.
		/// </summary>
		private int AddDownloadFile(string strFile)
		{
			string[] fileInfo = strFile.Split('|');

			// 파일명과 다운로드 url만 넘어 오면
			if(fileInfo.Length == 2)
			{
				string fileName = fileInfo[0];
				string url = fileInfo[1];

				// 다운로드 목록에 다운로드 파일 추가
				this.gvDownloadList.Rows.Add(new object[]{fileName, "대기", url});
				this.Show();
				return 1;
			}
			
			// 파일명, 확장자, 다운로드 url이 넘어 오면
			if(fileInfo.Length == 3)
			{
				string title = fileInfo[0];
				string extension = fileInfo[1];
				string url = fileInfo[2];

				SaveFileDialog save = new SaveFileDialog();

				// A title with characters that are invalid in file names is replaced as a whole
				// rather than cleaned.
				if(title.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
					title = "movie";

				if(!extension.StartsWith("."))
					extension = "." + extension;

				save.FileName = title + extension;
				save.Filter = extension + "|*" + extension;

				if(save.ShowDialog() == DialogResult.OK)
				{
					// 다운로드 목록에 다운로드 파일 추가
					this.gvDownloadList.Rows.Add(new object[]{save.FileName, "대기", url});
					this.Show();
				}
				return 1;
			}
			return 0;
		}

		// 파일 다운로드 함수를 찾아서 동작시킴. 실제 쓰레드로 동작시킬 함수
		private void DoDownload()
		{
			// LoadLibrary is reference-counted, so the FreeLibrary below releases only this
			// reference and leaves the module held by hModule loaded.
			IntPtr hMod = LoadLibrary("WebFileDownloader.dll");
			IntPtr funcPtr;
			int result = -999;

			funcPtr = GetProcAddress(hMod.ToInt32(), "FileDownload");
			FileDownload fileDownload = (FileDownload)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(FileDownload));
			Trace.WriteLine(_fileUrl, "FileUrl");
			Trace.WriteLine(_fileName, "FileName");
			// Blocks this thread for the whole transfer. Completion is detected by the timer
			// through GetProgress reaching 100, not from this return value.
			result = fileDownload(_fileUrl, _fileName);
			if(result == -1) 
				this._downloadError = true;
			FreeLibrary(hMod.ToInt32());
		}

		// 다운로드 진행도에 따라서 변화되는 정보 업데이트
		private void UpdateProgress()
		{
			// getProgress is polled only while a job is marked running.
			if(!_downloading) return;

			_progress = getProgress();
			Trace.WriteLine(_progress.ToString());

			// 진행도가 100%이면(dll에서 반환된 값으로 판단함)
			if(_progress == 100)
			{
				// 다운로드 목록에서 상태를 완료로 표시함. 다운로드 목록 수 만큼 반복(컬럼 1 : 진행 상태 표시)
				for(int i=0; i < this.gvDownloadList.RowCount; i++)
				{
					// Every row marked "다운로드중" becomes "완료". Clearing _downloading lets the timer
					// start the next job in the same tick.
					if(this.gvDownloadList.Rows[i].Cells[1].Value.Equals("다운로드중"))
					{
						this.gvDownloadList.Rows[i].Cells[1].Value = "완료";
						_downloading = false;
					}
				}
			}
			
			// 각종 컨트롤에 정보 표시 
			lblDownloadingFile.Text = _fileName;
			lblPercent.Text = _progress.ToString() + "%";
			// The DLL value must stay within 0–100, or setting Value throws, and the timer's catch
			// skips the rest of that tick.
			pbDownloadPercent.Value = _progress;
		}

		private void ResetInfoArea()
		{
			lblDownloadingFile.Text = "";
			lblPercent.Text = "0%";
			pbDownloadPercent.Value = 0;
		}

		// 메뉴항목 중 선택된 항목에 따라서 활성화/비활성화
		private void menuStrip1_MenuActivate(object sender, System.EventArgs e)
		{
			// All four items are disabled first, then re-enabled by the current row's status: "완료"
			// allows open and delete; "취소" and "대기" allow delete and restart; "다운로드중" allows
			// cancel only.
			this.tsmiFileOpen.Enabled = false;
			this.tsmiFileDelete.Enabled = false;
			this.tsmiCancelDownload.Enabled = false;
			this.tsmiResumeDownload.Enabled = false;

			if(this.gvDownloadList.SelectedRows.Count == 0)
				return;

			// 진행 상태가 "완료"되었으면 "파일 열기"와 "목록 삭제" 활성화
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("완료"))
			{
				this.tsmiFileOpen.Enabled = true;
				this.tsmiFileDelete.Enabled = true;
			}

			// 진행 상태가 취소되면 "목록 삭제" 활성화
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("취소"))
			{
				this.tsmiFileOpen.Enabled = false;
				this.tsmiFileDelete.Enabled = true;
			}

			// 진행 상태가 대기중이면 "목록 삭제" 활성화
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("대기"))
			{
				this.tsmiFileDelete.Enabled = true;
			}

			// 다운로드 중이면 "다운로드 취소" 활성화
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("다운로드중"))
			{
				this.tsmiCancelDownload.Enabled = true;
			}

			// 다운로드 취소되거나 대기중이면 "다운로드 재시작" 활성화
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("취소") || this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("대기"))
			{
				this.tsmiResumeDownload.Enabled = true;
			}
		}

		// 다운로드 완료하여 저장된 파일을 연다.
		private void tsmiFileOpen_Click(object sender, System.EventArgs e)
		{
			// Opens the saved path with the shell "Open" verb, so the file's associated
			// application handles it.
			Process process = new Process();

			try
			{
				// 다운로드 창에서 지정한 파일명으로 해당 파일 열기
				process.StartInfo.FileName = this.gvDownloadList.CurrentRow.Cells[0].Value.ToString();
				process.StartInfo.Verb = "Open";
				process.Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "동영상 열기 에러", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally 
			{
				process.Close();
			}
		}

		// 다운로드 목록에서 항목 지우기
		private void tsmiFileDelete_Click(object sender, System.EventArgs e)
		{
			// Removes only the grid row; the file on disk is left in place.
			this.gvDownloadList.Rows.RemoveAt(this.gvDownloadList.CurrentRow.Index);
		}

		// 다운로드 중인 파일 다운로드 취소
		private void tsmiCancelDownload_Click(object sender, System.EventArgs e)
		{
			// The partial file is deleted while the row is still "다운로드중", because
			// DeleteCanceledFile matches that status. Only afterwards is the row marked "취소".
			cancelDownload();

			DeleteCanceledFile();
			
			this.gvDownloadList.CurrentRow.Cells[1].Value = "취소";
			_downloading = false;
			ResetInfoArea();
		}

		// 완료된 다운로드 파일 더블 클릭시 새창에서 해당 파일 열기
		private void gvDownloadList_CellDoubleClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{
			// Only completed rows open; any other status shows a message instead.
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("완료"))
			{
				Process process = new Process();
				process.StartInfo.FileName = this.gvDownloadList.CurrentRow.Cells[0].Value.ToString();
				process.StartInfo.Verb = "Open";
				process.Start();
				process.Close();
			} 
			else 
			{
				MessageBox.Show("다운로드가 완료되어야 플레이가 가능합니다.");
			}
		}

		// 취소된 다운로드 재시작(상태가 대기였던 경우는 재시작이 아닌 다운로드 시작)
		private void tsmiResumeDownload_Click(object sender, System.EventArgs e)
		{
			// 상태가 취소되었던 경우 대기로 변경(대기 항목은 다른 파일을 다운로드하지 않을 때 타이머가 시작함)
			if(this.gvDownloadList.CurrentRow.Cells[1].Value.Equals("취소"))
				this.gvDownloadList.CurrentRow.Cells[1].Value = "대기";
		}
	}
}
