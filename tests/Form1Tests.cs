// JOBS.md의 작업마다 하나씩: Program.Main으로 실행한 Form1을 브라우저 툴바 대역(Toolbar)으로 다룬다.
// 다운로드는 시험 안의 HttpListener(127.0.0.1)가 보내고, HOME은 make test가 만든 임시 폴더이다.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using FenbeRel;

/// <summary>
/// Every test runs in this one process against one HTTP listener; each test starts its own manager
/// thread through Start, and the TearDown method Exit ends it.
/// </summary>
[TestFixture]
public class Form1Tests
{
	private HttpListener server;
	private string url;
	/// <summary>
	/// Filled from a fixed seed, so each run serves the same 300000 bytes, and every finished
	/// download is compared byte for byte against this array.
	/// </summary>
	private byte[] served = new byte[300000];
	private string folder;
	private Thread program;

	[TestFixtureSetUp]
	public void StartServer()
	{
		new Random(1).NextBytes(served);
		// The port falls in 20000..31999, and the same value builds both the listener prefix and
		// url, to which the tests append a path such as good, slow or missing.
		int port = new Random().Next(20000, 32000);
		server = new HttpListener();
		server.Prefixes.Add("http://127.0.0.1:" + port + "/");
		server.Start();
		url = "http://127.0.0.1:" + port + "/";
		new Thread(Serve) { IsBackground = true }.Start();
	}

	// /good는 바로, /slow는 조금씩(약 6초) 보내고 나머지는 404
	private void Serve()
	{
		while(server.IsListening)
		{
			HttpListenerContext context = server.GetContext();
			// Each request runs on a pool thread, so a slow transfer does not hold up GetContext
			// for the next request.
			ThreadPool.QueueUserWorkItem(delegate
			{
				string path = context.Request.Url.AbsolutePath;
				try
				{
					if(path != "/good" && path != "/slow")
					{
						context.Response.StatusCode = 404;
						return;
					}
					context.Response.ContentLength64 = served.Length;
					// 300000 is an exact multiple of 5000, so the loop makes 60 whole writes, and
					// on /slow the pause after each write keeps the row downloading long enough to
					// be cancelled.
					for(int sent = 0; sent < served.Length; sent += 5000)
					{
						context.Response.OutputStream.Write(served, sent, 5000);
						if(path == "/slow")
							Thread.Sleep(100);
					}
				}
				catch(Exception)
				{
				}
				finally
				{
					// The finally block also ends the 404 response, which returns before any body
					// is written.
					try { context.Response.Close(); } catch(Exception) {}
				}
			});
		}
	}

	[TestFixtureTearDown]
	public void StopServer()
	{
		server.Close();
	}

	[SetUp]
	public void MakeFolders()
	{
		folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(folder);
		Directory.CreateDirectory(Path.GetDirectoryName(SavedList()));
		// Removing a leftover list means the manager restores nothing at startup unless the test
		// calls SaveList before Start.
		File.Delete(SavedList());
	}

	[TearDown]
	public void Exit()
	{
		// Application.Exit on the window thread ends the manager's message loop so the join below
		// can finish, and a test that already ended the program skips this step.
		if(program != null && program.IsAlive)
			OnWindow(delegate { Application.Exit(); return 0; });
		if(program != null)
		{
			Assert.IsTrue(program.Join(20000), "프로그램이 끝나지 않음");
			// 매니저는 프로세스가 끝날 때까지 뮤텍스를 쥐므로, 같은 프로세스의 다음 시험을 위해 닫는다.
			Get<Mutex>("mutex").Close();
		}
		// Cleared so that a later test which never calls Start does not join this thread again.
		program = null;
	}

	private static string SavedList()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SynonoToolbar/UnfinishedJob.xml");
	}

	private string FileName(string name)
	{
		return Path.Combine(folder, name);
	}

	// 지난 실행이 남긴 UnfinishedJob.xml: 파일 이름과 서버 경로의 쌍
	private void SaveList(params string[] downloads)
	{
		string xml = "<?xml version=\"1.0\"?>\n<DownloadLists>\n";
		// Arguments come in pairs of file name and server path, so SaveList("a.bin", "good")
		// writes one Download entry with folder/a.bin and url plus good.
		for(int i = 0; i < downloads.Length; i += 2)
			xml += "  <Download>\n    <FileName><![CDATA[" + FileName(downloads[i]) + "]]></FileName>\n    <FileUrl><![CDATA[" + url + downloads[i + 1] + "]]></FileUrl>\n  </Download>\n";
		File.WriteAllText(SavedList(), xml + "</DownloadLists>");
	}

	private T OnWindow<T>(Func<T> work)
	{
		// Controls read through Get may only be touched on the window's thread, and Invoke blocks
		// until work returns its value.
		return (T)Toolbar.Window.Invoke(work);
	}

	private T Get<T>(string name)
	{
		// Reads a private Form1 field by its name through reflection, from the window that
		// Toolbar.Start found.
		return (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Toolbar.Window);
	}

	private string[] Statuses()
	{
		return OnWindow(delegate
		{
			DataGridViewRowCollection rows = Get<DataGridView>("gvDownloadList").Rows;
			string[] statuses = new string[rows.Count];
			for(int i = 0; i < rows.Count; i++)
				statuses[i] = rows[i].Cells[1].Value.ToString();
			return statuses;
		});
	}

	private void WaitFor(params string[] statuses)
	{
		// Polls up to 200 times at 100 ms, about 20 seconds, comparing joined strings, and the
		// final assertion then reports the actual statuses if the wait ran out.
		for(int i = 0; i < 200 && string.Join(",", Statuses()) != string.Join(",", statuses); i++)
			Thread.Sleep(100);
		Assert.AreEqual(statuses, Statuses());
	}

	private void Start()
	{
		program = Toolbar.Start();
		// Toolbar.Start returns once the window has a handle or the thread has ended, so a dead
		// thread means the manager quit during startup.
		Assert.IsTrue(program.IsAlive, "프로그램이 시작하지 않음");
	}

	// 줄을 고르고 메뉴를 연다(menuStrip1.MenuActivate). 메뉴 항목의 Enabled를 돌려준다.
	private bool[] OpenMenu(int row)
	{
		return OnWindow(delegate
		{
			DataGridView grid = Get<DataGridView>("gvDownloadList");
			if(row < 0)
				grid.ClearSelection();
			else
				grid.CurrentCell = grid.Rows[row].Cells[0];
			// Calling the protected OnMenuActivate raises MenuActivate, so the form sets item
			// states for the selected row just as when a user opens the menu.
			typeof(MenuStrip).GetMethod("OnMenuActivate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Get<MenuStrip>("menuStrip1"), new object[] { EventArgs.Empty });
			// Returned in the order open, delete, cancel, resume.
			return new bool[] { Get<ToolStripMenuItem>("tsmiFileOpen").Enabled, Get<ToolStripMenuItem>("tsmiFileDelete").Enabled, Get<ToolStripMenuItem>("tsmiCancelDownload").Enabled, Get<ToolStripMenuItem>("tsmiResumeDownload").Enabled };
		});
	}

	private void Choose(int row, string item)
	{
		OpenMenu(row);
		// Opening the menu first makes Enabled match the chosen row before PerformClick raises
		// Click.
		OnWindow(delegate { Get<ToolStripMenuItem>(item).PerformClick(); return 0; });
	}

	// 완료, 취소, 다운로드중, 대기인 네 줄
	private void FourRows()
	{
		Start();
		Toolbar.Send(FileName("done.bin") + "|" + url + "good");
		Toolbar.Send(FileName("failed.bin") + "|" + url + "missing");
		Toolbar.Send(FileName("running.bin") + "|" + url + "slow");
		Toolbar.Send(FileName("waiting.bin") + "|" + url + "good");
		// Rows keep the order they were sent: missing gets a 404 and ends cancelled, slow is still
		// running, and the test expects the last request to wait behind it.
		WaitFor("완료", "취소", "다운로드중", "대기");
	}

	[Test]
	public void StartRestoresSavedDownloads()
	{
		SaveList("a.bin", "good", "b.bin", "good");
		Start();
		WaitFor("완료", "완료");
		Assert.AreEqual(served, File.ReadAllBytes(FileName("a.bin")));
		Assert.AreEqual(served, File.ReadAllBytes(FileName("b.bin")));
		// 쓰레기 수거 뒤에도 "FenbeRel" 뮤텍스가 남아 있어야 두 번째 매니저가 끝난다.
		GC.Collect();
		GC.WaitForPendingFinalizers();
		bool createdNew;
		// createdNew is false only if the named mutex still exists in this process.
		new Mutex(false, "FenbeRel", out createdNew).Close();
		Assert.IsFalse(createdNew, "뮤텍스가 없어져 두 번째 매니저가 실행됨");
	}

	[Test]
	public void StartExitsWithoutWebFileDownloader()
	{
		ProcessStartInfo info = new ProcessStartInfo("mono", typeof(Form1).Assembly.Location);
		info.UseShellExecute = false;
		// Pointing LD_LIBRARY_PATH at the empty test folder runs a separate manager that, per the
		// message below, must exit with code 0 within 30 seconds when WebFileDownloader.dll is
		// missing.
		info.EnvironmentVariables["LD_LIBRARY_PATH"] = folder;
		Process manager = Process.Start(info);
		Assert.IsTrue(manager.WaitForExit(30000), "WebFileDownloader.dll 없이 끝나지 않음");
		Assert.AreEqual(0, manager.ExitCode);
	}

	[Test]
	public void ToolbarRequestAddsWaitingRow()
	{
		Start();
		// This line has four fields, matching neither accepted form, so the manager must add no
		// row for it.
		Toolbar.Send("a|b|c|" + url + "good");
		Assert.AreEqual(new string[0], Statuses());
		// Sending and reading inside one window-thread call lets the test see the new row as
		// waiting before the manager can start it.
		Assert.AreEqual(new string[] { "대기" }, OnWindow(delegate { Toolbar.Send(FileName("a.bin") + "|" + url + "good"); return Statuses(); }));
		WaitFor("완료");
		Assert.AreEqual(served, File.ReadAllBytes(FileName("a.bin")));
	}

	[Test]
	public void QueueMarksFailedDownloadCancelledAndGoesOn()
	{
		Start();
		Toolbar.Send(FileName("failed.bin") + "|" + url + "missing");
		Toolbar.Send(FileName("a.bin") + "|" + url + "slow");
		WaitFor("취소", "다운로드중");
		// Waits up to 5 seconds for the label to be filled, since it may be set after the status
		// changes.
		for(int i = 0; i < 50 && OnWindow(delegate { return Get<Label>("lblDownloadingFile").Text; }) == ""; i++)
			Thread.Sleep(100);
		Assert.AreEqual(FileName("a.bin"), OnWindow(delegate { return Get<Label>("lblDownloadingFile").Text; }));
		WaitFor("취소", "완료");
		Assert.AreEqual(served, File.ReadAllBytes(FileName("a.bin")));
	}

	[Test]
	public void CancelDeletesPartialFile()
	{
		Start();
		Toolbar.Send(FileName("a.bin") + "|" + url + "slow");
		WaitFor("다운로드중");
		Choose(0, "tsmiCancelDownload");
		// Nothing is awaited after the click: the test requires cancel to set the status, delete
		// the partial file and reset the percent label before the click returns.
		Assert.AreEqual(new string[] { "취소" }, Statuses());
		Assert.IsFalse(File.Exists(FileName("a.bin")));
		Assert.AreEqual("0%", OnWindow(delegate { return Get<Label>("lblPercent").Text; }));
	}

	[Test]
	public void ResumeDownloadsCancelledFile()
	{
		Start();
		Toolbar.Send(FileName("a.bin") + "|" + url + "slow");
		WaitFor("다운로드중");
		Choose(0, "tsmiCancelDownload");
		// 사용자처럼 타이머가 한 번 돈 뒤에 재시작
		Thread.Sleep(1000);
		Choose(0, "tsmiResumeDownload");
		WaitFor("완료");
		Assert.AreEqual(served, File.ReadAllBytes(FileName("a.bin")));
	}

	[Test]
	public void RemoveDeletesFinishedCancelledAndWaitingRows()
	{
		FourRows();
		// Deleting from the highest index down keeps the lower indexes valid, so rows 3, 1 and 0
		// go, and only the running row 2 remains.
		Choose(3, "tsmiFileDelete");
		Choose(1, "tsmiFileDelete");
		Choose(0, "tsmiFileDelete");
		Assert.AreEqual(new string[] { "다운로드중" }, Statuses());
	}

	[Test]
	public void MenuStatesFollowStatus()
	{
		FourRows();
		// 동영상 열기, 목록 삭제, 다운로드 취소, 다운로드 재시작
		Assert.AreEqual(new bool[] { true, true, false, false }, OpenMenu(0));
		Assert.AreEqual(new bool[] { false, true, false, true }, OpenMenu(1));
		Assert.AreEqual(new bool[] { false, false, true, false }, OpenMenu(2));
		Assert.AreEqual(new bool[] { false, true, false, true }, OpenMenu(3));
		// With no row selected, every item is disabled.
		Assert.AreEqual(new bool[] { false, false, false, false }, OpenMenu(-1));
	}

	private bool Visible()
	{
		return OnWindow(delegate { return Toolbar.Window.Visible; });
	}

	[Test]
	public void ShowTogglesWindowAndCloseHidesIt()
	{
		SaveList("a.bin", "missing");
		Start();
		// 창 관리자가 창 상태를 바꿀 시간을 사용자처럼 둔다.
		Thread.Sleep(1000);
		Toolbar.Send("show");
		// The window starts visible, so the first show hides it and the second shows it again.
		Assert.IsFalse(Visible());
		Thread.Sleep(1000);
		Toolbar.Send("show");
		Assert.IsTrue(Visible());
		// 진행 표시 영역(panel2)이 목록(panel1) 아래에 보인다.
		Assert.IsTrue(OnWindow(delegate { return Get<Panel>("panel1").Bottom <= Get<Panel>("panel2").Top; }));
		// Closing only hides the window, so the program thread lives on and the restored download
		// still ends cancelled.
		OnWindow(delegate { Toolbar.Window.Close(); return 0; });
		Assert.IsFalse(Visible());
		WaitFor("취소");
		Assert.IsTrue(program.IsAlive);
	}

	// 종료 확인 창에 답한다.
	private void Answer(DialogResult answer)
	{
		new Thread(delegate()
		{
			// Polls for up to about 10 seconds and answers from another thread, because the exit
			// message blocks in Invoke while the confirmation dialog is open.
			for(int i = 0; i < 100; i++)
			{
				Thread.Sleep(100);
				foreach(Form form in Application.OpenForms)
					if(form.Text == "zalrovex 다운로드 매니저 종료")
					{
						form.Invoke((MethodInvoker)delegate { form.DialogResult = answer; });
						return;
					}
			}
		}).Start();
	}

	[Test]
	public void ExitSavesUnfinishedDownloads()
	{
		FourRows();
		Answer(DialogResult.Cancel);
		Toolbar.Send("exit");
		// Answering Cancel leaves every row as it was.
		Assert.AreEqual(new string[] { "완료", "취소", "다운로드중", "대기" }, Statuses());
		Answer(DialogResult.OK);
		Toolbar.Send("exit");
		Assert.IsTrue(program.Join(20000));
		string saved = File.ReadAllText(SavedList());
		StringAssert.DoesNotContain(FileName("done.bin"), saved);
		StringAssert.Contains(FileName("failed.bin"), saved);
		StringAssert.Contains(FileName("running.bin"), saved);
		StringAssert.Contains(FileName("waiting.bin"), saved);
		// Exit deletes the partial file of the running download, and the saved list drops the
		// finished row but keeps the failed, running and waiting ones.
		Assert.IsFalse(File.Exists(FileName("running.bin")));
	}
}
