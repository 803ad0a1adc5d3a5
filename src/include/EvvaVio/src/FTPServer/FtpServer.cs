/*
 * Implements the FTP control and data channels on top of TcpServer and TcpConnect. FtpServer
 * creates a FtpServerConnect for each accepted socket and greets it with a 220 line. The base
 * receive callback then passes each decoded chunk to FtpServerConnect.Receive, which acts on it as
 * one command. Until a PASS matches the form's stored credentials, only USER, PASS and QUIT get
 * replies. Listings and transfers open an outgoing FtpDataConnect to the address and port saved by
 * the last PORT command; uploads write that connection's incoming data into a file until the peer
 * closes it.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FTPAppServer;

namespace network{
	public class FtpServer:TcpServer{
	
		public FtpServer(){}
		
		public override TcpConnect CreateTcpConnect(){
			return ( new FtpServerConnect());
		}

		public override void ConnectResponse(TcpConnect tcpConnect){
			tcpConnect.Send("220 MyFTP Sever Ready.\n");
		}
	}


	public class FtpServerConnect:TcpConnect{
		/// <summary>
		/// Forward-slash path with the drive prefix cut off. rootDirectory holds the startup folder
		/// in the same form, and resolved paths are checked against it with inRoot.
		/// </summary>
		string workingDirectory;
		string rootDirectory;
		FtpDataConnect dataConnect;
		/// <summary>
		/// Set only by a PORT command; every data connection uses the last values stored here.
		/// </summary>
		string dataConnectIP ;
		int dataConnectPort;
		/// <summary>
		/// Source path kept from a successful RNFR for the RNTO that follows.
		/// </summary>
		string RNFR;
		string userName="";
		string passWord="";
		/// <summary>
		/// 'A' moves data through a text encoding; 'I' moves raw bytes.
		/// </summary>
		char Type='A';
		
		public FtpServerConnect(){
			string sTmp = Application.StartupPath;
			// Example: a startup path of C:\app\bin becomes C:/app/bin, and cutting everything
			// before the first slash leaves /app/bin.
			workingDirectory = sTmp.Replace("\\","/");
			//---
			//「Z:/tool/web/WebTool/WebToolFtp/bin/Debug」、のうち、頭2けた分だけ削る
			workingDirectory = workingDirectory.Substring(workingDirectory.IndexOf("/"));
			rootDirectory = workingDirectory;
		}
		
		
		/// <summary>
		/// Plain, case-sensitive string comparison with the values the form loaded at startup.
		/// </summary>
		private bool certify(string name,string password){
			if (name == FrmFTPServer.frm.m_UserName && password == FrmFTPServer.frm.m_Password){
				return true;
			}else{
				return false;
			}
		}

		//ルート（プログラムのフォルダ）の中のパスか。「..」で外へ出ていればfalse
		private bool inRoot(string path){
			// Both sides are normalized by GetFullPath, which resolves ".." and converts '/' to
			// the platform separator. The trailing separator is trimmed from the root, so the root
			// itself and anything under root plus a separator pass, but a sibling such as rootX
			// does not.
			string root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar);
			path = Path.GetFullPath(path);
			return path == root || path.StartsWith(root + Path.DirectorySeparatorChar);
		}
		
		public override void Receive(){
			// The whole buffered text is handled as one command, and the buffer is replaced so the
			// next read starts empty.
			string rbString = recBuffer.ToString();
			recBuffer = new StringBuilder();
			// PASS lines are masked before they reach the console and the form log.
			string logString = rbString.StartsWith("PASS ") ? "PASS ****\r\n" : rbString;
			Console.Write(logString);
            // BeginInvoke moves the log call onto the UI thread, because this method runs on a
            // socket callback thread.
            FrmFTPServer.frm.BeginInvoke(new Action<string>(FrmFTPServer.frm.MessageAppend), logString);
			
			if (rbString.StartsWith ("QUIT")){
				Send("221\n");
				this.Close();
			}
			
			// An empty passWord means the client is not logged in. A rejected PASS clears it
			// again, so the client can retry USER/PASS.
			if (passWord == ""){
				if (rbString.StartsWith("USER ")){
					userName = rbString.Substring("USER ".Length); 
					userName = userName.Trim();
					Send("331 Password required for "+userName+".\n");
				}else if (rbString.StartsWith("PASS ")){
					passWord = rbString.Substring("PASS ".Length); 
					passWord = passWord.Trim();
					if (certify(userName,passWord)){
						Send("230 User  "+userName+" logged in.\n");
					}else{
						Send("530 User   "+userName+"  cannot log in.\n");
						passWord ="";
					}
				}
			}else{
				if (rbString.StartsWith("PWD") || rbString.StartsWith("XPWD")){
					string sTmp = Application.StartupPath;
					sTmp = sTmp.Replace("\\","/");
					sTmp = sTmp.Substring(sTmp.IndexOf("/"));
					int startupPathLen = sTmp.Length;
					// The reported path is workingDirectory with the startup path removed,
					// prefixed by "/". At the startup folder itself this gives "/".
					String dir = "/"+workingDirectory.Substring(startupPathLen);
					Send("257 \""+dir+"\" is current directory.\n");
				}else if (rbString.StartsWith("CWD")){
					string sTmp = workingDirectory;
					string dir = rbString.Substring(4).Trim();
					// "/" returns to the startup folder and other absolute paths are taken
					// relative to it; relative names are appended to the current directory. The
					// change is accepted only for an existing folder that inRoot confirms, so, for
					// example, "CWD .." at the root is refused.
					if (dir == "/"){
						//「/」だけ
						sTmp = Application.StartupPath;
						sTmp = sTmp.Replace("\\","/");
						//---
						//「Z:/tool/web/WebTool/WebToolFtp/bin/Debug」、のうち、頭2けた分だけを削る
						sTmp = sTmp.Substring(sTmp.IndexOf("/"));
					}else if(dir.StartsWith("/")){
						sTmp = Application.StartupPath;
						sTmp = sTmp.Replace("\\","/");
						sTmp = sTmp.Substring(sTmp.IndexOf("/"));
						sTmp = sTmp + dir;
					}else{
						sTmp = workingDirectory+"/"+dir;
					}

					if (Directory.Exists(sTmp) && inRoot(sTmp)){
						Send("250 CMD command successful.\n");
						workingDirectory = sTmp;
					}else{
						Send("550 :"+dir+"The system cannot the file specified.\n");
					}
					
				}else if (rbString.StartsWith("MKD") || rbString.StartsWith("XMKD")){
					// Substring(4) followed by Trim handles both command spellings: "XMKD a" gives
					// " a", then "a". An absolute name is appended to rootDirectory.
					string dir = rbString.Substring(4).Trim();
					string sTmp = dir;
					if (!dir.StartsWith("/")){
						dir = workingDirectory +"/"+dir;
					}else{
						dir = rootDirectory +dir;
					}
					try{
						// A path outside the root is thrown into the same catch, so it gets the
						// ordinary 550 reply.
						if (!inRoot(dir)) throw new UnauthorizedAccessException();
						Directory.CreateDirectory(dir);
						Send("250 MKD command successful.\n");
					}catch(Exception){
						Send("550 :"+sTmp+"The system cannot create directory.\n");
					}
					
				}else if (rbString.StartsWith("RMD") || rbString.StartsWith("XRMD")){
					string dir = rbString.Substring(4).Trim();
					string sTmp = dir;
					if (!dir.StartsWith("/")){
						dir = workingDirectory +"/"+dir;
					}else{
						dir = rootDirectory +dir;
					}
					try{
						if (!inRoot(dir)) throw new UnauthorizedAccessException();
						// Non-recursive delete: a folder that still has entries makes the call
						// throw and is answered with 550.
						Directory.Delete(dir,false);
						Send("250 RMD command successful.\n");
					}catch(Exception){
						Send("550 :"+sTmp+"The system cannot delete directory.\n");
					}
				}else if (rbString.StartsWith("DELE")){
					string file = rbString.Substring(4).Trim();
					string sTmp = file;
					if (!file.StartsWith("/")){
						file = workingDirectory +"/"+file;
					}else{
						file = rootDirectory +file;
					}
					try{
						if (!inRoot(file)) throw new UnauthorizedAccessException();
						File.Delete(file);
						Send("250 DELE command successful.\n");
					}catch(Exception){
						Send("550 :"+sTmp+"The system cannot delete file.\n");
					}
				}else if (rbString.StartsWith("RNFR")){
					string file = rbString.Substring(4).Trim();
					string sTmp = file;
					if (!file.StartsWith("/")){
						file = workingDirectory +"/"+file;
					}else{
						file = rootDirectory +file;
					}
					// Only an existing file inside the root is remembered; RNTO then moves
					// whatever RNFR holds.
					if(File.Exists(file) && inRoot(file)){
						RNFR = file;
						Send("350 RNFR command successful.\n");
					}else{
						Send("550 :"+sTmp+"The system cannot find file.\n");
					}
				}else if (rbString.StartsWith("RNTO")){
					string file = rbString.Substring(4).Trim();
					string sTmp = file;
					if (!file.StartsWith("/")){
						file = workingDirectory +"/"+file;
					}else{
						file = rootDirectory +file;
					}
					try{
						if (!inRoot(file)) throw new UnauthorizedAccessException();
						// If no RNFR has succeeded yet, RNFR is null and File.Move throws, so the
						// client gets 550.
						File.Move(RNFR,file);
						Send("250 RNTO command successful.\n");
					}catch(Exception){
						Send("550 :"+sTmp+"The system cannot rename file.\n");
					}
				}else if (rbString.StartsWith("TYPE")){
					Type = rbString.Substring(4).Trim()[0];
					if (Type == 'A'){
						Send("200 Type set to A.\n");
					}else if (Type =='I'){
						Send("200 Type set to I.\n");
					}
				}else if (rbString.StartsWith("PORT ")){
					// The argument is "h1,h2,h3,h4,p1,p2"; each part is trimmed before use.
					string[] tmStr =rbString.Substring(4).Split(",".ToCharArray());
					string ip = tmStr[0].Trim()+"."+tmStr[1].Trim()+"."+tmStr[2].Trim()+"."+tmStr[3].Trim();
					if (tmStr.Length < 5 || tmStr.Length >6){
						MessageBox.Show("Error :" + rbString);
					}
					// Data connections go only to the client's own address.
					if (ip != remoteIP.Address.ToString()){
						//クライアント以外へはデータ接続しない
						Send("500 Illegal PORT command.\n");
						return;
					}
					dataConnectIP = ip;
					// Port is high byte times 256 plus low byte, e.g. "4,1" gives 4*256+1 = 1025.
					dataConnectPort = int.Parse(tmStr[4].Trim())*256+int.Parse(tmStr[5].Trim());
					Send("200 PORT command successful.\n");
				}else if (rbString.StartsWith("NLST")){
					Send("150 Opening ASCII mode data connection for file list.\n");
                    dataConnect = new FtpDataConnect();
					Console.WriteLine("{0}:{1}で接続します。",dataConnectIP,dataConnectPort);
					// Connect blocks until ConnectCallback signals connectDone, whether the
					// connection succeeded or failed. Only entry names are sent, one per line.
					dataConnect.Connect(dataConnectIP,dataConnectPort+"");
					//---
					//	「Z:/tool/web/WebTool/WebToolFtp/bin/Debug」		
					string[] strAry = System.IO.Directory.GetFileSystemEntries(workingDirectory);	//エントリーリスト
					foreach (string sTmp in strAry){
						FileInfo fileInfo = new FileInfo(sTmp);
						dataConnect.Send(fileInfo.Name + "\n");
					}
					dataConnect.Close();
					Send("226 Transfer complete.\n");
				}else if (rbString.StartsWith("LIST")){
					Send("150 Opening ASCII mode data connection for file list.\n");
                    dataConnect = new FtpDataConnect();
					Console.WriteLine("{0}:{1}で接続します。",dataConnectIP,dataConnectPort);
					dataConnect.Connect(dataConnectIP,dataConnectPort+"");
					string[] strAry = System.IO.Directory.GetFileSystemEntries(workingDirectory);	//エントリーリスト
					foreach (string sTmp in strAry){
						FileInfo fileInfo = new FileInfo(sTmp);
						string sTmp2="";
						// Each line is the last-access time in UTC, then "<DIR>" or the size
						// right-aligned in 10 columns, then the name.
						sTmp2 += fileInfo.LastAccessTimeUtc;
						if (Directory.Exists(fileInfo.FullName)){
							sTmp2 += "     <DIR>";
							sTmp2 += "               ";
						}else{
							sTmp2 += "          ";
							sTmp2 += String.Format("    {0,10}",fileInfo.Length);
						}
						sTmp2 += "   " + fileInfo.Name;
						dataConnect.Send(sTmp2+"\n");
					}
					dataConnect.Close();
					Send("226 Transfer complete.\n");
				}else if (rbString.StartsWith("STOR ")){
					// The upload target is always taken relative to the current directory.
					string file = rbString.Substring(5).Trim();
					string TmpFile = workingDirectory +"/"+file;
					if (!inRoot(TmpFile)){
						Send("550 "+file+": Access is denied.\n");
						return;
					}
					Send("150 Opening ASCII mode data connection for "+file+".\n");
					dataConnect = new FtpDataConnect();
					Console.WriteLine("{0}:{1}で接続します。",dataConnectIP,dataConnectPort);
					// The mode and output streams are set before Connect, because once connected
					// the receive callback writes every chunk straight into them.
					dataConnect.mode = FtpDataConnect.c_mode_STOR;
					dataConnect.fs_out = new FileStream(TmpFile,FileMode.Create);
					// Text mode re-encodes the decoded characters through a StreamWriter. Binary
					// mode sets the data connection's enc to null, so TcpConnect hands raw bytes
					// to BinaryReceive instead.
					if (Type == 'A'){
						if (enc == null){
							dataConnect.sw = new StreamWriter(dataConnect.fs_out);
						}else{
							dataConnect.sw = new StreamWriter(dataConnect.fs_out,enc);
						}
					}else if (Type =='I'){
						dataConnect.enc = null;
					}
					dataConnect.ReceiveEndFlag = false;
					dataConnect.Connect(dataConnectIP,dataConnectPort+"");
					//データ接続が閉じられる（切れる）まで待つ
					while (dataConnect.ReceiveEndFlag == false && dataConnect.IsConnected()){
						Thread.Sleep(10);
					}
					if (Type == 'A'){
						// The writer is closed before the file so that its buffered text is
						// flushed into the file.
						dataConnect.sw.Close();
					}
					dataConnect.fs_out.Close();
					dataConnect.ReceiveEndFlag = true;
					dataConnect.Close();
					dataConnect.mode = FtpDataConnect.c_mode_NON;
					Send("226 Transfer complete.\n");
				}else if (rbString.StartsWith("RETR ")){
					string file = rbString.Substring(5).Trim();
					string TmpFile = workingDirectory +"/"+file;
					try{
						if (!inRoot(TmpFile)) throw new UnauthorizedAccessException();
						// The file is opened before the 150 reply, so a missing file or a path
						// outside the root gets only the 550 reply and no data connection.
						FileStream fs_in = new FileStream(TmpFile,FileMode.Open);
						StreamReader sr =null;
						if (Type != 'I'){
							if (enc == null){
								sr = new StreamReader(fs_in);
							}else{
								sr = new StreamReader(fs_in,enc);
							}
						}
						
						Send("150 Opening ASCII mode data connection for "+file+".\n");
						Console.WriteLine("{0}:{1}で接続します。",dataConnectIP,dataConnectPort);
						dataConnect = new FtpDataConnect();
						dataConnect.Connect(dataConnectIP,dataConnectPort+"");
						// Text mode decodes with this connection's enc and sends one character at
						// a time, re-encoded by the data connection's enc. Binary mode sends one
						// byte at a time.
						if (sr != null){
							int iTmp;
							char cTmp;
							while ((iTmp =sr.Read()) != -1){
								cTmp = (char) iTmp;
								dataConnect.Send(cTmp+"");
							}
							sr.Close();
						}else{
							byte[] binary = new byte[1];
							while (fs_in.Read(binary,0,1) != 0){
								dataConnect.Send(binary);
							}
						}
						dataConnect.Close();
						fs_in.Close();
						Send("226 Transfer complete.\n");
					}catch(Exception){
						Send("550 "+file+": The system cannot find the file specified.\n");
					}
				}else if (rbString.Length >=3){
					Send("550 "+rbString.TrimEnd("\r\n".ToCharArray())+": The system not support.\n");
				}
			}
		}
	}

	
	/// <summary>
	/// Data-channel side of a transfer. In STOR mode, decoded text goes to sw and raw bytes to
	/// fs_out. In NON mode, incoming data is not written anywhere.
	/// </summary>
	public class FtpDataConnect:TcpConnect{
		public FileStream fs_out;
		public StreamWriter sw;
		public static int c_mode_NON =0;
		public static int c_mode_STOR =1;
		public int mode = c_mode_NON;
		
		public FtpDataConnect(){
		}
		
		public override void Receive(){
			if (mode == c_mode_STOR){
				sw.Write(recBuffer);
				recBuffer = new StringBuilder();
			}
		}

		public override void BinaryReceive(byte[] rec){
			if (mode == c_mode_STOR){
				fs_out.Write(rec,0,rec.Length);
			}
		}
	}

}
