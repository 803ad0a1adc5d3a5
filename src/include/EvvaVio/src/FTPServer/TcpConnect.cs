/*
 * Wraps one TCP socket, either accepted by TcpServer through setSocket or opened outward through
 * Connect, and runs an asynchronous receive loop on it. Each completed read is decoded with enc
 * into recBuffer and handed to Receive; when enc is null, the bytes are copied and handed to
 * BinaryReceive instead. The next read starts only after the handler returns, so handlers for one
 * connection never overlap. Close releases any waiter on connectDone, shuts the socket down and
 * removes the connection from its server's list.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace network{

	public class TcpConnect{
		public ManualResetEvent connectDone = new ManualResetEvent(false);
		public ManualResetEvent receiveDone = new ManualResetEvent(false);
		public Socket socket;
		public IPEndPoint remoteIP;
		/// <summary>
		/// Each read delivers at most 256 bytes, so one Receive call sees at most that much new
		/// data.
		/// </summary>
		public byte[] buffer = new byte[256];
		/// <summary>
		/// Shift-JIS is used for commands and text; setting enc to null switches the connection to
		/// raw byte delivery.
		/// </summary>
		public Encoding enc =  Encoding.GetEncoding("shift-jis");
		Decoder decoder;	//受信の区切りをまたぐ2バイト文字を持ち越す
		public StringBuilder recBuffer = new StringBuilder();
		public TcpServer server;
		/// <summary>
		/// Stays true until ConnectCallback clears it on an outgoing connection; a zero-byte read
		/// sets it again.
		/// </summary>
		public bool ReceiveEndFlag = true;
        
		public TcpConnect(){}
		
		public void setSocket(Socket socket,TcpServer server){
			this.socket = socket;	
			remoteIP = (IPEndPoint) socket.RemoteEndPoint;

			this.server = server;

			socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, 
				new AsyncCallback(ReceiveCallback), this);			
		}	
		//受信したときに呼ばれる。
		//相手側から、切断されたときもここの中にある。
		protected void ReceiveCallback(IAsyncResult ar){
			//クライアント側で包んだもの
			TcpConnect client = (TcpConnect) ar.AsyncState;	
			try{
				// A zero-byte result means the peer closed its side; the loop then stops without
				// starting another read.
				int readSize = client.socket.EndReceive(ar);
				if ( readSize > 0 ){
					byte[] binary=null;

					if (enc != null){
						if (client.decoder == null) client.decoder = enc.GetDecoder();
						// GetMaxCharCount bounds the array, and GetChars returns the count
						// actually produced.
						char[] chars = new char[enc.GetMaxCharCount(readSize)];
						client.recBuffer.Append(chars, 0, client.decoder.GetChars(client.buffer, 0, readSize, chars, 0));
					}else{
						// Only readSize bytes are copied, because buffer is reused by the next
						// read.
						binary = new byte[readSize];
						for (int ctr = 0;ctr < binary.Length;ctr ++){
							binary[ctr]=client.buffer[ctr];
						}
					}   
					if (enc != null){
						//この中で、Receiveを読み込む
						//一つ文を終えるとReceiveCallbackを抜ける
						client.Receive();
					}else{
						client.BinaryReceive(binary);
					}
					client.socket.BeginReceive(client.buffer, 0, client.buffer.Length, SocketFlags.None, 
						new AsyncCallback(ReceiveCallback), client);
				}else{
					client.ReceiveEndFlag = true;
				}
			//---サーバー省略や不正アクセス時
			}catch(ObjectDisposedException){
			}catch(Exception e){
				receiveDone.Set();
				Console.WriteLine(e.ToString());
			}
		}
				
		protected void ConnectCallback(IAsyncResult ar){
			//接続しようとしているTcpConnect
			try {
				TcpConnect client = (TcpConnect) ar.AsyncState;	
				//接続させる
				client.socket.EndConnect(ar);

				// Cleared before receiving starts, so a waiter such as the STOR loop treats the
				// transfer as running.
				client.ReceiveEndFlag =false;
				//Receive待ち
				client.socket.BeginReceive(client.buffer, 0, client.buffer.Length, SocketFlags.None, 
					new AsyncCallback(client.ReceiveCallback), client);			

				//接続終了
				connectDone.Set();
			}catch (SocketException se){
				// connectDone is still set after a failure, so Connect does not block forever.
				MessageBox.Show(se.Message );
                //--------
                //☆FTP「ループパック」モード時
                connectDone.Set();
                //--------
            }
		}
		
		public void Connect(string ip,string sPort){
            socket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			// The first resolved address is used.
			IPAddress[] ipAddressArray = Dns.Resolve(ip).AddressList;
			IPEndPoint ipEndPoint = new IPEndPoint(ipAddressArray[0],int.Parse(sPort));

			//Tcpクライアント側。サーバに接続しに行く
			socket.BeginConnect(ipEndPoint,new AsyncCallback(ConnectCallback),this);
			
			// Blocks the caller until ConnectCallback signals, on success or failure.
			connectDone.WaitOne();
		}
		
		public virtual void Receive(){
			Console.Write(recBuffer);	//相手が送ってきた文章をコンソール出力
			recBuffer = new StringBuilder();
		}

		public virtual void BinaryReceive(byte[] rec){
		}
		
		//文章を送る命令
		public virtual void Send(string msg){
			byte[] byteData = enc.GetBytes(msg);
			socket.Send(byteData);
		}

		/// <summary>
		/// Socket.Send may accept fewer bytes than asked, so the loop advances by the count sent.
		/// For example, 1000 bytes might go as 600, then 400.
		/// </summary>
		public virtual void Send(byte[] binary){
			int sendSize =binary.Length;
			int sendPos = 0;
			while (sendSize > 0){
				int tmp =socket.Send(binary,sendPos,sendSize,SocketFlags.None);
				sendPos += tmp;
				sendSize -= tmp;
			}
		}

		//ソケットを閉じる
		public void Close(){
            //--------
            //☆サーバー省略や不正アクセス時（やFTP「ループパック」モード時）
            connectDone.Set();
            //--------
			receiveDone.Set();
			// Set wakes any current waiter, and Reset then rearms both events.
			connectDone.Reset();
			receiveDone.Reset();
			socket.Shutdown(SocketShutdown.Both);
			socket.Close();
			// Only accepted connections carry a server reference.
			if (server != null){
				server.clientArray.Remove(this);
			}
		}
        //--------
        //☆サーバー省略や不正アクセス時
        public bool IsConnected()
        {
            return socket.Connected;
        }
        //--------
    }
}
