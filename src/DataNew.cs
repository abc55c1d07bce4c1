/*
 * Defines the JSON shapes of a scrape request and its result, and formats a received firm-banking
 * message for display. ScrapInfo keeps con_id and gathers every other JSON property into Data
 * through Newtonsoft's extension data. FBDataReceiver reads the header fields and the D block from
 * its SocketStream into one multi-line text.
 */
using System.Collections.Generic;
using InsideBankS.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FAF.Services.DataNew
{
  /// <summary>
  /// 스크랩 요청 : con_id 외에 요청한 값은 그대로 클라이언트에 전달한다.
  /// </summary>
  public class ScrapInfo
  {
	public string con_id { get; set; }

	[JsonExtensionData]
	public IDictionary<string, JToken> Data { get; set; }
  }

  public class ScrapResult
  {
	public string return_value { get; set; }
	public string result { get; set; }
	public string result_message { get; set; }
  }

  /// <summary>
  /// 펌뱅킹 응답 전문
  /// </summary>
  public class FBDataReceiver
  {
	public string CONID { get; set; }
	public SocketStream ReceiveStream { get; private set; }

	public FBDataReceiver(string kid, SocketStream stream)
	{
	  ReceiveStream = stream;
	}

	public string ResultFormattingMessage
	{
	  get
	  {
		return string.Format("SERVICE ID : {0}\nKEY ID : {1}\nRETURN CODE : {2}\nD BLOCK : {3}",
		  ReceiveStream.GetSCServiceID(), ReceiveStream.GetSCKeyID(), ReceiveStream.GetSCReturnCode(), ReceiveStream.GetDBlockEncodeString());
	  }
	}
  }
}
