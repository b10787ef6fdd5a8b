// 브라우저 툴바 대역(stand-in): 다운로드 매니저를 FenbeRel.exe의 진입점(Program.Main)으로 같은 프로세스에서 실행하고,
// 표준 입력의 한 줄마다 툴바의 SendMessage처럼 매니저 창의 스레드에서 창 메시지를 보낸다.
// 'file|url' 또는 'title|extension|url' : WM_COPYDATA 1001, show : WM_USER 1000, exit : WM_USER 1001
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FenbeRel;

public class Toolbar
{
	private const int WM_USER = 1024;
	private const int WM_COPYDATA = 0x004A;

	struct COPYDATASTRUCT
	{
		public IntPtr dwData;
		public int cbData;
		public IntPtr lpData;
	}

	// 다운로드 매니저 창
	public static Form1 Window;

	// 표준 입력은 배경 스레드에서 읽어서, 다운로드 매니저가 끝나면 툴바도 끝난다.
	public static void Main()
	{
		Thread program = Start();
		Thread input = new Thread(delegate()
		{
			string line;
			while((line = Console.ReadLine()) != null)
				Send(line);
		});
		input.IsBackground = true;
		input.Start();
		program.Join();
	}

	// 다운로드 매니저를 실행하고 창이 만들어질 때까지 기다린다.
	public static Thread Start()
	{
		Window = null;
		Thread program = new Thread(delegate() { typeof(Form1).Assembly.EntryPoint.Invoke(null, null); });
		program.SetApartmentState(ApartmentState.STA);
		program.Start();
		while(Window == null && program.IsAlive)
		{
			Thread.Sleep(100);
			try
			{
				foreach(Form form in Application.OpenForms)
					if(form is Form1 && form.IsHandleCreated)
						Window = (Form1)form;
			}
			catch(InvalidOperationException)
			{
			}
		}
		return program;
	}

	// 한 줄을 툴바의 메시지로 바꾸어 보낸다.
	public static void Send(string line)
	{
		if(line.IndexOf('|') != -1)
		{
			COPYDATASTRUCT data = new COPYDATASTRUCT();
			data.lpData = Marshal.StringToHGlobalAnsi(line);
			data.cbData = System.Text.Encoding.Default.GetByteCount(line) + 1;
			IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(data));
			Marshal.StructureToPtr(data, lParam, false);
			SendMessage(WM_COPYDATA, 1001, lParam);
			Marshal.FreeHGlobal(lParam);
			Marshal.FreeHGlobal(data.lpData);
		}
		else if(line == "show")
			SendMessage(WM_USER, 1000, IntPtr.Zero);
		else if(line == "exit")
			SendMessage(WM_USER, 1001, IntPtr.Zero);
	}

	private static void SendMessage(int msg, int wParam, IntPtr lParam)
	{
		MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
		Window.Invoke((MethodInvoker)delegate
		{
			wndProc.Invoke(Window, new object[] { Message.Create(Window.Handle, msg, (IntPtr)wParam, lParam) });
		});
	}
}
