/*
 * xUnit tests of the server window: start-up, refusal to start without the settings file, the log
 * box, login, unknown commands, QUIT and closing. Each test starts its own server through App. Box
 * reads the text of the form's first control, which holds the log, on the window thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FTPAppServer;
using Xunit;

public class FtpTests{
	static string Box(){
		return App.Ui(() => FrmFTPServer.frm.Controls[0].Text);
	}

	[Fact]
	public void 起動(){
		using (App a = new App()){
			Assert.Equal("簡易FTPサーバー:" + App.Ep, App.Ui(() => FrmFTPServer.frm.Text));
		}
	}

	[Fact]
	public void 起動拒否_設定ファイルなし(){
		string xml = Path.Combine(App.Root, "web_tool.xml");
		File.Move(xml, xml + ".bak");
		try{
			Thread t = App.Start();
			Form box = null;
			while (box == null){
				Thread.Sleep(50);
				// Any open form other than the server form is taken as the window shown when the
				// settings cannot be read. The lookup goes through Ui so it runs on the window
				// thread.
				box = App.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != FrmFTPServer.frm));
			}
			Assert.False(WebTool.FrmXml.xml_読み取り成功);
			box.Invoke(new MethodInvoker(box.Close));
			Assert.True(t.Join(10000));
			FrmFTPServer.frm.Dispose();	//プログラムならここで終わる。Monoでは開いたフォームに残るので片付ける
			// After the window thread ends, nothing may be listening on the endpoint, so the
			// connect must fail.
			Assert.Throws<SocketException>(() => new TcpClient().Connect(App.Ep));
		}finally{
			File.Move(xml + ".bak", xml);
		}
	}

	[Fact]
	public void ログ_スクロール後も応答(){
		using (App a = new App()){
			a.Login();
			Thread.Sleep(500);	//ウインドウが描かれてから（描かれる前はスクロールしない）
			for (int i = 0; i < 40; i++) a.Ok("257", "PWD");
			//ログはウインドウのスレッドで遅れて付く
			string text = "";
			// Polls for up to 10 seconds until all 40 PWD lines appear.
			for (int ms = 0; ms < 10000 && text.Split('\n').Count(l => l.Trim() == "PWD") < 40; ms += 50){
				Thread.Sleep(50);
				text = Box();
			}
			Assert.Contains("PASS ****", text);
			Assert.DoesNotContain("ftppass", text);
			Assert.Equal(40, text.Split('\n').Count(l => l.Trim() == "PWD"));
		}
	}

	[Fact]
	public void ログ_500行で最後の125行を残す(){
		using (App a = new App()){
			string[] lines = App.Ui(() => {
				FrmFTPServer.frm.MessageAppend(string.Concat(Enumerable.Range(0, 500).Select(i => i + "\r\n")));
				FrmFTPServer.frm.MessageAppend("end\r\n");
				return ((TextBox)FrmFTPServer.frm.Controls[0]).Lines;
			});
			Assert.Equal("376", lines[0]);
			Assert.Equal("end", lines[lines.Length - 2]);
		}
	}

	[Fact]
	public void ログイン(){
		using (App a = new App()){
			a.Send("PWD");
			Thread.Sleep(300);
			a.Ok("331", "USER ftpuser");	//PWDには答えない
			a.Ok("530", "PASS wrong");
			a.Ok("331", "USER other");
			a.Ok("530", "PASS ftppass");
			a.Login();
		}
	}

	[Fact]
	public void 未対応コマンド(){
		using (App a = new App()){
			a.Login();
			Assert.Equal("550 SITE HELP: The system not support.", a.Cmd("SITE HELP"));
			a.Ok("257", "PWD");
		}
	}

	[Fact]
	public void 終了(){
		using (App a = new App()){
			Assert.Equal("221", a.Cmd("QUIT"));
			Assert.Null(a.Line());
		}
	}

	[Fact]
	public void ウインドウを閉じる(){
		App a = new App();
		a.Dispose();
		Assert.Throws<SocketException>(() => new TcpClient().Connect(App.Ep));
	}
}
