/*
 * Test harness that starts the FTP server form on its own STA thread through Application.Run, the
 * way Main does, waits until the window shows, and then talks FTP over a TCP control connection.
 * Ui runs checks on the window thread with a 10-second limit. Ok checks reply codes, Data opens
 * active-mode data connections through PORT, and Dispose closes the connection, then the window.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FTPAppServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

//プログラムをMainと同じくApplication.Runで起動し、FTPで話す
class App : IDisposable{
	/// <summary>
	/// Both the control connection and the data listener use the first address the host name
	/// resolves to.
	/// </summary>
	public static IPEndPoint Ep = new IPEndPoint(Dns.GetHostAddresses(Dns.GetHostName())[0], 21);
	public static string Root = Application.StartupPath;
	public Thread thread;
	TcpClient ctl;
	StreamReader rd;

	public static Thread Start(){
		// frm is cleared first so the wait below sees this run's form, not one left from an
		// earlier test.
		FrmFTPServer.frm = null;
		Thread t = new Thread(() => Application.Run(new FrmFTPServer()));
		t.SetApartmentState(ApartmentState.STA);
		t.IsBackground = true;
		t.Start();
		while (FrmFTPServer.frm == null) Thread.Sleep(10);
		return t;
	}

	public App(){
		thread = Start();
		while (!Ui(() => FrmFTPServer.frm.Visible && FrmFTPServer.frm.Text.StartsWith("簡易"))) Thread.Sleep(10);
		ctl = new TcpClient();
		ctl.Connect(Ep);
		ctl.ReceiveTimeout = 10000;
		rd = new StreamReader(ctl.GetStream(), Encoding.ASCII);
		Assert.Equal("220 MyFTP Sever Ready.", Line());
	}

	//ウインドウのスレッドで実行する（止まっていれば失敗）
	public static T Ui<T>(Func<T> f){
		IAsyncResult r = FrmFTPServer.frm.BeginInvoke(f);
		Assert.True(r.AsyncWaitHandle.WaitOne(10000));
		return (T)FrmFTPServer.frm.EndInvoke(r);
	}

	public string Line(){
		return rd.ReadLine();
	}

	public void Send(string cmd){
		byte[] b = Encoding.ASCII.GetBytes(cmd + "\r\n");
		ctl.GetStream().Write(b, 0, b.Length);
	}

	public string Cmd(string cmd){
		Send(cmd);
		return Line();
	}

	public void Ok(string code, string cmd){
		Assert.StartsWith(code, Cmd(cmd));
	}

	public App Login(){
		Ok("331", "USER ftpuser");
		Ok("230", "PASS ftppass");
		return this;
	}

	//このマシンのportを指すPORTコマンド
	public static string Port(int port){
		// PORT carries the address bytes, then the port as high and low bytes: port 1025 gives
		// 4,1.
		return "PORT " + string.Join(",", Ep.Address.GetAddressBytes()) + "," + port / 256 + "," + port % 256;
	}

	//PORTでデータ接続を受け、uploadを送る（1バイト目のあとpauseミリ秒待つ）か、届いたものを返す
	public byte[] Data(string cmd, byte[] upload = null, int pause = 0){
		TcpListener l = new TcpListener(Ep.Address, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		Ok("200", Port(port));
		Ok("150", cmd);
		MemoryStream ms = new MemoryStream();
		using (TcpClient c = l.AcceptTcpClient()){
			if (upload != null){
				// The first byte goes alone and the rest follows after the pause, so the server
				// receives the upload in at least two pieces.
				c.GetStream().Write(upload, 0, 1);
				Thread.Sleep(pause);
				c.GetStream().Write(upload, 1, upload.Length - 1);
			}else c.GetStream().CopyTo(ms);
		}
		l.Stop();
		Assert.StartsWith("226", Line());
		return ms.ToArray();
	}

	//ウインドウを閉じる
	public void Dispose(){
		ctl.Close();
		Ui(() => { FrmFTPServer.frm.Close(); return 0; });
		Assert.True(thread.Join(10000));
	}
}
