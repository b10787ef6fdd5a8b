/*
 * Starts the download manager by running its main form's message loop.
 */
using System;
using System.Windows.Forms;

namespace FenbeRel
{
	static class Program
	{
		// 다운로드 매니저의 시작점
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}
	}
}
