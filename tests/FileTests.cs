/*
 * xUnit tests of the server's file commands, each against a logged-in App and a fresh folder named
 * "t" plus eight hex digits, created under the FTP root and entered with CWD. In builds paths
 * inside that folder. Out names a file one level above the root, which the tests reach as ../../
 * to check that paths outside the root are refused. Dispose stops the server before deleting the
 * folder and that file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

//FTPルート（プログラムのフォルダ）の下に、テストごとのフォルダを作って消す
public class FileTests : IDisposable{
	/// <summary>
	/// A field initializer runs before the constructor body, so the server is up and logged in
	/// before the test folder is made and entered.
	/// </summary>
	App a = new App().Login();
	string dir;

	public FileTests(){
		dir = Path.Combine(App.Root, "t" + Guid.NewGuid().ToString("N").Substring(0, 8));
		Directory.CreateDirectory(dir);
		a.Ok("250", "CWD " + Path.GetFileName(dir));
	}

	string In(string name){
		return Path.Combine(dir, name);
	}

	//FTPルートの外（一つ上）のファイル。テストのフォルダからは「../../」
	string Out(){
		// The file is named after the test folder, so each test's outside file is distinct and
		// Dispose deletes exactly it.
		return Path.Combine(Path.GetDirectoryName(App.Root), Path.GetFileName(dir) + ".txt");
	}

	public void Dispose(){
		a.Dispose();
		Directory.Delete(dir, true);
		File.Delete(Out());
	}

	[Fact]
	public void 場所(){
		string sub = In("sub");
		Directory.CreateDirectory(sub);
		a.Ok("250", "CWD sub");
		Assert.EndsWith(Path.GetFileName(dir) + "/sub\" is current directory.", a.Cmd("PWD"));
		a.Ok("550", "CWD none");
		a.Ok("250", "CWD /");
		Assert.Equal("257 \"/\" is current directory.", a.Cmd("PWD"));
		a.Ok("550", "CWD ..");	//ルートより上へは出ない
		a.Ok("250", "CWD /" + Path.GetFileName(dir) + "/sub");
	}

	[Fact]
	public void フォルダ(){
		string sub = In("sub");
		a.Ok("250", "MKD sub");
		Assert.True(Directory.Exists(sub));
		a.Ok("250", "RMD sub");
		Assert.False(Directory.Exists(sub));
		a.Ok("550", "RMD sub");
		a.Ok("250", "MKD /" + Path.GetFileName(dir) + "/abs");	//「/」からはFTPルートから
		Assert.True(Directory.Exists(In("abs")));
	}

	[Fact]
	public void 削除(){
		File.WriteAllText(In("f.txt"), "x");
		a.Ok("250", "DELE f.txt");
		Assert.False(File.Exists(In("f.txt")));
		Directory.CreateDirectory(In("sub"));
		a.Ok("550", "DELE sub");
		File.WriteAllText(In("g.txt"), "x");
		a.Ok("250", "DELE /" + Path.GetFileName(dir) + "/g.txt");	//「/」からはFTPルートから
		Assert.False(File.Exists(In("g.txt")));
	}

	[Fact]
	public void 名前変更(){
		File.WriteAllText(In("a.txt"), "x");
		a.Ok("350", "RNFR a.txt");
		a.Ok("250", "RNTO b.txt");
		Assert.True(File.Exists(In("b.txt")) && !File.Exists(In("a.txt")));
		a.Ok("550", "RNFR a.txt");
		File.WriteAllText(Out(), "x");
		a.Ok("550", "RNFR ../../" + Path.GetFileName(Out()));	//ルートの外
	}

	[Fact]
	public void 転送設定(){
		Assert.Equal("200 Type set to A.", a.Cmd("TYPE A"));
		Assert.Equal("200 Type set to I.", a.Cmd("TYPE I"));
		Assert.Equal("200 PORT command successful.", a.Cmd(App.Port(1025)));
		a.Ok("500", "PORT 127,0,0,2,4,1");	//クライアントと違うアドレス
	}

	[Fact]
	public void 一覧(){
		File.WriteAllText(In("f.txt"), "abc");
		Directory.CreateDirectory(In("sub"));
		string[] names = Encoding.ASCII.GetString(a.Data("NLST")).Split('\n');
		// The listing ends with a newline, so splitting on '\n' leaves one empty piece that sorts
		// first.
		Assert.Equal(new[] { "", "f.txt", "sub" }, names.OrderBy(n => n));
		string[] list = Encoding.ASCII.GetString(a.Data("LIST")).Split('\n');
		// LIST shows the size 3 of "abc" before the name and marks the folder with <DIR>.
		Assert.Matches(@"\s3   f\.txt$", list.Single(l => l.Contains("f.txt")));
		Assert.Matches(@"<DIR>\s+sub$", list.Single(l => l.Contains("sub")));
	}

	static Encoding sjis = Encoding.GetEncoding("shift-jis");
	byte[] text = sjis.GetBytes("日本語のテキスト\r\n二行目\r\n");
	/// <summary>
	/// All 256 byte values are included, so any line-ending or character translation in binary mode
	/// would change the file.
	/// </summary>
	byte[] binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

	[Fact]
	public void アップロード(){
		a.Ok("200", "TYPE A");
		a.Data("STOR a.txt", text, 300);	//「日」の2バイトが別々に届く
		Assert.Equal(text, File.ReadAllBytes(In("a.txt")));
		a.Ok("200", "TYPE I");
		a.Data("STOR b.dat", binary, 11000);	//10秒を超えるアップロード
		Assert.Equal(binary, File.ReadAllBytes(In("b.dat")));
		a.Ok("550", "STOR ../../" + Path.GetFileName(Out()));	//ルートの外
		Assert.False(File.Exists(Out()));
	}

	[Fact]
	public void ダウンロード(){
		File.WriteAllBytes(In("a.txt"), text);
		File.WriteAllBytes(In("b.dat"), binary);
		a.Ok("200", "TYPE A");
		Assert.Equal(text, a.Data("RETR a.txt"));
		a.Ok("200", "TYPE I");
		Assert.Equal(binary, a.Data("RETR b.dat"));
		a.Ok("550", "RETR none.dat");
		File.WriteAllText(Out(), "x");
		a.Ok("550", "RETR ../../" + Path.GetFileName(Out()));	//ルートの外
	}
}
