/*
 * Accepts TCP clients and turns each one into a TcpConnect from the overridable CreateTcpConnect,
 * greets it through ConnectResponse and keeps it in clientArray. StartListening accepts one client
 * and then closes the listener. StartListeningLoop binds on a background thread and repeatedly
 * posts BeginAccept, waiting on allDone, which each accept callback and Close set. Failures in
 * that thread are reported only through err_flag. Close stops the loop, closes the listener and
 * clears the client list.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Windows.Forms;

namespace network{

/// <summary>
///TcpServerクラスはTcp接続を受け付けます。 
///Tcp通信のServer側として使用して下さい。
/// </summary>
	public class TcpServer{
		public IPEndPoint localIpEndPoint;
		public Socket listener;
		public Thread listenThread;
		public bool loopFlag;
        public bool err_flag=false;

        /// <summary>
        /// Resolved once per instance; the idx passed to the start methods picks an entry from its
        /// AddressList.
        /// </summary>
        public IPHostEntry ipHostInfo = Dns.Resolve(Dns.GetHostName());
		public ArrayList clientArray = new ArrayList();
		public ManualResetEvent allDone = new ManualResetEvent(false);
		
		public TcpServer(){}
		
		public virtual TcpConnect CreateTcpConnect(){
			return(new TcpConnect());
		}
		public virtual void ConnectResponse(TcpConnect tcpConnect){
		}
		
		/// <summary>
		/// One-shot variant: after setting up the first client, it calls Close, which shuts the
		/// listener so no further clients are accepted.
		/// </summary>
		public void acceptCallback1(IAsyncResult ar){
			TcpServer serverTmp = (TcpServer) ar.AsyncState;
			Socket handler;
			// An ObjectDisposedException means the listener was closed, so the callback just ends.
			try{handler = serverTmp.listener.EndAccept(ar);}catch(ObjectDisposedException){return;}
					

			IPEndPoint remoteIpEndPoint = (IPEndPoint) handler.RemoteEndPoint;//source
			string remoteIP = remoteIpEndPoint.ToString();
			Console.Write("Remote address and port : {0}",remoteIP);

			// Signal it.
			allDone.Set();
			TcpConnect tcpConnect; 
			tcpConnect = CreateTcpConnect();
			tcpConnect.setSocket(handler,this);
			clientArray.Add(tcpConnect);
			ConnectResponse(tcpConnect);			
			Console.WriteLine("が接続しました");
        
			//1回目のみ
			this.Close ();
		}

		public void acceptCallbackN(IAsyncResult ar){
			TcpServer serverTmp = (TcpServer) ar.AsyncState;
			Socket handler;
			try{handler = serverTmp.listener.EndAccept(ar);}catch(ObjectDisposedException){return;}
			
			IPEndPoint remoteIpEndPoint = (IPEndPoint) handler.RemoteEndPoint;//source
			string remoteIP = remoteIpEndPoint.ToString();
			Console.Write("Remote address and port : {0}",remoteIP);
			// Signal it.
			allDone.Set();			
			TcpConnect tcpConnect; 
			tcpConnect = CreateTcpConnect();
			tcpConnect.setSocket(handler,this);
			clientArray.Add(tcpConnect);
			ConnectResponse(tcpConnect);			
			Console.WriteLine("が接続しました"); 
		}
		
		public void StartListening(int idx,int portNo){
			// Example: idx 0 with port 21 gives the first resolved address on port 21.
			localIpEndPoint = new IPEndPoint(ipHostInfo.AddressList[idx], portNo);
			Console.WriteLine("Local address and port : {0}", 
				localIpEndPoint.ToString());
			listener = new Socket(localIpEndPoint.Address.AddressFamily, 
				SocketType.Stream, ProtocolType.Tcp);
			
			listener.Bind(localIpEndPoint);
			// At most 10 pending connections are queued.
			listener.Listen(10);	
			allDone.Reset();
			Console.WriteLine("Waiting for a connection...");
			listener.BeginAccept(new AsyncCallback(acceptCallback1),this);
			
			ThreadStart myThreadStart = new ThreadStart(Listening);
			listenThread = new Thread(myThreadStart);
			listenThread.Start();		
		}		
		
		public void Listening(){
			try{
				allDone.WaitOne();
			}catch(Exception e){
				Console.WriteLine(e.ToString());
			}
		}
		
		public void StartListeningLoop(int idx,int portNo){
			localIpEndPoint = new IPEndPoint(ipHostInfo.AddressList[idx], portNo);
			Console.WriteLine("Local address and port : {0}", 
				localIpEndPoint.ToString());
			listener = new Socket(localIpEndPoint.Address.AddressFamily, 
				SocketType.Stream, ProtocolType.Tcp);
			
			ThreadStart myThreadStart = new ThreadStart(ListeningLoop);
			listenThread = new Thread(myThreadStart);
			listenThread.Start();		
		}		

		

		public void ListeningLoop(){
			try{
				listener.Bind(localIpEndPoint);
				listener.Listen(10);
				loopFlag = true;
				while (loopFlag){
					// Reset before each BeginAccept, so only a signal from this round's accept or
					// from Close wakes the wait.
					allDone.Reset();
					Console.WriteLine("Waiting for a connection...");
					try{
						listener.BeginAccept(new AsyncCallback(acceptCallbackN),this);
					}
					catch (Exception){
                        //--------
                        //☆サーバー省略や不正アクセス時
                        err_flag = true;
						// A failed BeginAccept, e.g. after the listener was closed, ends the loop
						// and flags the error.
						break;
                        //--------
					}
					allDone.WaitOne();
				}
			}catch(Exception e){
				Console.WriteLine(e.ToString());
                err_flag = true;
			}
		}		

		
		//クライアントのソケット達に送信
		public void Send(string msg,TcpConnect noSend){
			// Sends to every client except noSend. A client whose send fails is removed, and the
			// others are told it left. idx is decremented because the removal shifts later clients
			// down: with three clients and the second failing, idx goes from 2 back to 1, where
			// the third now sits.
			int idx=0;
			
			while (idx < clientArray.Count){
				TcpConnect tcpConnect = (TcpConnect) clientArray[idx];
				idx++;
				if (tcpConnect != noSend){
					try{
						tcpConnect.Send(msg);
					}catch (Exception){
						clientArray.Remove(tcpConnect);
						Send(tcpConnect.remoteIP+"が、通信をやめました。\n",null);
						idx--;
					}
				}
			}
		}
		

		public void Close(){
			// loopFlag is cleared before allDone is set, so the woken loop exits instead of
			// posting another accept.
			loopFlag = false;
			allDone.Set();
			try{
				listener.Shutdown(SocketShutdown.Both);
			}catch{}
			try{
				listener.Close();
			}catch{}
			clientArray.Clear();
			GC.Collect();
		}
	}

}
