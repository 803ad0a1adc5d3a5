/*
 * xUnit tests of the network library's TcpServer and FtpServer, listening on port 0 so the system
 * picks a free port. Clients connect to App.Ep's address with a 10-second read timeout, and
 * replies are read as Shift-JIS.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using network;
using Xunit;

public class TcpTests{
	static int Port(TcpServer server){
		return ((IPEndPoint)server.listener.LocalEndPoint).Port;
	}

	static TcpClient Client(int port){
		TcpClient c = new TcpClient();
		c.Connect(App.Ep.Address, port);
		c.ReceiveTimeout = 10000;
		return c;
	}

	static StreamReader Reader(TcpClient c){
		return new StreamReader(c.GetStream(), Encoding.GetEncoding("shift-jis"));
	}

	[Fact]
	public void 全員に送る_送れない相手は外す(){
		TcpServer server = new TcpServer();
		server.StartListeningLoop(0, 0);
		while (!server.listener.IsBound) Thread.Sleep(10);
		TcpClient[] c = new TcpClient[3];
		for (int i = 0; i < 3; i++){
			c[i] = Client(Port(server));
			while (server.clientArray.Count <= i) Thread.Sleep(10);
		}
		TcpConnect[] conn = server.clientArray.Cast<TcpConnect>().ToArray();
		// Closing the third connection's socket on the server side makes the next broadcast to it
		// fail, so Send drops it and notifies the other two.
		conn[2].socket.Close();
		// conn[0] is passed as the sender, so c[0] receives only the notice, not "hello".
		server.Send("hello\n", conn[0]);
		StreamReader r0 = Reader(c[0]), r1 = Reader(c[1]);
		Assert.Equal("hello", r1.ReadLine());
		Assert.Equal(conn[2].remoteIP + "が、通信をやめました。", r1.ReadLine());
		Assert.Equal(conn[2].remoteIP + "が、通信をやめました。", r0.ReadLine());
		Assert.Equal(2, server.clientArray.Count);
		server.Close();
	}

	[Fact]
	public void 一人だけ受け付ける(){
		FtpServer server = new FtpServer();
		server.StartListening(0, 0);
		int port = Port(server);
		Assert.Equal("220 MyFTP Sever Ready.", Reader(Client(port)).ReadLine());
		// After the first client the listening thread ends, and later connections are refused.
		Assert.True(server.listenThread.Join(10000));
		while (server.clientArray.Count > 0) Thread.Sleep(10);	//Closeの終わりでClearされる
		Assert.Throws<SocketException>(() => Client(port));
		//だれも来ないうちに閉じる
		server = new FtpServer();
		server.StartListening(0, 0);
		server.Close();
		Assert.True(server.listenThread.Join(10000));
		Thread.Sleep(500);	//受け付けのコールバックが終わるまで
	}
}
