/*
 * Reads web_tool.xml from the program's startup folder into a Hashtable, with each child element's
 * name as the key and its inner text as the value. A static flag records whether the read
 * succeeded.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace WebTool{

/// <summary>
///FrmXmlクラスはプログラムと同じフォルダの「web_tool.xml」から設定を読み込みます。
/// </summary>
	public class FrmXml{
		public static bool xml_読み取り成功 = false;

		//設定名と値のHashtableを返す
		public static Hashtable loadXmlFile(){
			Hashtable ht = new Hashtable();
			// The flag is reset before each attempt, so a failure after an earlier success reads
			// as false. On any exception the caller gets the table with whatever was added before
			// the failure.
			xml_読み取り成功 = false;
			try{
				XmlDocument doc = new XmlDocument();
				doc.Load(Path.Combine(Application.StartupPath, "web_tool.xml"));
				foreach (XmlElement elm in doc.DocumentElement.SelectNodes("*")){
					// Indexer assignment is used, so a repeated element name keeps the last value
					// instead of throwing.
					ht[elm.Name] = elm.InnerText;
				}
				xml_読み取り成功 = true;
			}catch(Exception e){
				Console.WriteLine(e.ToString());
			}
			return ht;
		}
	}
}
