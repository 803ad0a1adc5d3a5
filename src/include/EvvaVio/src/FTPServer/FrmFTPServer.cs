/*
 * Runs a single-window FTP server. On load, the form reads the FTP user name and password from a
 * settings table and starts an FtpServer on port 21 of the host's first resolved address. The
 * static frm field exposes the running form, so connection handlers on socket threads can check
 * credentials against it and post log lines to MessageAppend through BeginInvoke. frm and the
 * credentials are set before the server starts, so they are in place before any client can log in.
 * Closing the window closes the listener and ends the message loop.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using network;


namespace FTPAppServer
{
	public class FrmFTPServer : System.Windows.Forms.Form
	{
        //☆・グローバル変数
        //☆・本体参照
        public static FrmFTPServer frm;

        //---画面設計---
        
        private System.Windows.Forms.TextBox textBox1;
		private System.ComponentModel.Container components = null;
        //つなぎサーバー
        network.FtpServer server;

        //☆・本体のユーザー名、パスワード
        public string m_UserName = "";
        /// <summary>
        /// Together with m_UserName, this is filled from the settings table on Load and compared
        /// with each client's USER/PASS pair by FtpServerConnect.certify.
        /// </summary>
        public string m_Password = "";

        public FrmFTPServer()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		private void InitializeComponent()
		{
			textBox1 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();			

			this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBox1.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.textBox1.Location = new System.Drawing.Point(0, 0);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox1.Size = new System.Drawing.Size(496, 238);
			this.textBox1.TabIndex = 0;
			this.textBox1.Text = "";
			
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(496, 238);
			this.Controls.Add(this.textBox1);
			this.Name = "FrmFTPServer";
			this.Text = "FTP Server";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FrmFTPServer_Closing);
			this.Load += new System.EventHandler(this.FrmFTPServer_Load);
			this.ResumeLayout(false);
		}

		[STAThread]
		static void Main() 
		{
			System.Windows.Forms.Application.Run(new FrmFTPServer());            
        }

        //-------------------------------------------
        //お客様サーバーにて、メッセージを付加する
        public void MessageAppend(string msg)
        {
            // Once the log reaches 500 lines, only the last 125 (500 / 4) are kept before the new
            // text is added. For example, with 500 lines, idxA starts at 499 and walks back, so
            // msgB[124] = Lines[499] down to msgB[0] = Lines[375].
            int maxLines = 500;
            if (textBox1.Lines.Length >= maxLines)
            {
                string[] msgB = new string[maxLines / 4];
                int idxA, idxB;
                idxA = textBox1.Lines.Length - 1;
                for (idxB = msgB.Length - 1; idxB >= 0; idxB--)
                {
                    msgB[idxB] = textBox1.Lines[idxA--];
                }
                string strTemp="";
                for (int ctr = 0; ctr < msgB.Length; ctr++)
                {
                    strTemp = strTemp + msgB[ctr]+"\r\n";
                }
                // Each kept line is rejoined with CRLF, so the appended msg starts on a fresh
                // line.
                textBox1.Text = strTemp;
            }
            textBox1.AppendText(msg);
        }
       

        
		private void FrmFTPServer_Load(object sender, System.EventArgs e)
		{
            // Set before the server starts so connection threads can reach this form and its
            // credentials.
            frm = this;
            //--------------------------------
            //web_tool.exe.configファイル読み込み
            try
            {
                System.Collections.Hashtable ht;
                ht = WebTool.FrmXml.loadXmlFile();
                // A failed settings read is turned into an exception so it takes the same exit
                // path as a listener failure.
                if (WebTool.FrmXml.xml_読み取り成功 == false) throw new Exception("xml_読み取り失敗");
                m_UserName = (string)ht["web1のFTPユーザー名"];
                m_Password = (string)ht["web1のFTPパスワード"];
                //--------------------------------
                //サーバー準備
                server = new FtpServer();
                // Binding and accepting run on a background thread, so failures surface only
                // through err_flag. The short sleep below gives that thread time to set it before
                // it is checked.
                server.StartListeningLoop(0, 21);   //21（標準FTP　ポート番号）
                //ウインドウ：タイトル設定
                this.Text = "簡易FTPサーバー:" + server.localIpEndPoint.ToString();

                //スレッドの実行待ち
                System.Threading.Thread.Sleep(100);

                //サーバーそのもののエラーチェック
                if (server.err_flag == true)
                {
                    //☆サーバー省略や不正アクセス時
                    throw new Exception("server.err_flag");
                }
            }
            catch
            {
                // Any failure while loading settings or starting the server shows this one message
                // and ends the message loop.
                MessageBox.Show(this ,"仮想ドライブ(Z:など?)からの実行はできません。\nC:などのローカルドライブへ「web_tool.xml」と共にコピーして、そこで実行ください。");
                Application.ExitThread();
            }
		}
		
		private void FrmFTPServer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Each shutdown step is wrapped separately so that one failing step does not skip the
			// rest; for example, server is still null if Load failed before creating it.
			try {server.Close();}catch{}
			try {Application.ExitThread();}catch{}
			try {Application.Exit();}catch{}
		}
		
		
				
	}
}
