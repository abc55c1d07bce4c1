/*
 * Relays a scraping request from an HTTP POST to one SignalR client and waits for that client's
 * OTP answer. Session.Connections maps a connection id to a Connection, whose ScrapRequest event
 * and OTPNumber field are the hand-off point between the waiting request and whatever answers it.
 * SHBUser holds per-login state in each Connection's SHBUsers map. Post looks the connection up,
 * pushes the ScrapInfo, blocks up to 60 seconds, then returns a JSON ScrapResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FAF.Service.SignalR;
using System.Net;
using System.Web;
using System.Web.Http;
using FAF.Service;
using FAF.Services.DataNew;
using Newtonsoft.Json;
using System.Xml;

namespace InsideBankS.Server
{
  public static class Session
  {
	public static Dictionary<string, Connection> Connections = new Dictionary<string, Connection>();
  }

  public class Connection
  {
	public string ClientIP { get; set; }
	public string ClientPort { get; set; }
	public string OTPNumber { get; set; }
	public string KID { get; set; }
	public string CTYPE { get; set; }
	public ManualResetEvent ScrapRequest { get; set; }
	public ManualResetEvent SignRequest { get; set; }
	public Dictionary<string, SHBUser> SHBUsers = new Dictionary<string, SHBUser>();

  }

  public class SHBUser
  {
	public CookieContainer Cookies { get; set; }
	public string LoginType { get; set; }         //GP or CP
	public bool IsSHLogined { get; set; }
	public string OnlineID { get; set; }
	public string REST_URL { get; set; }
	public string OnlineCertPath { get; set; }
	public string OnlineCertPWD { get; set; }
	public string SHBHost { get; set; }
	public string MasterChannel { get; set; }     //GM or CM
	public string SubChannel { get; set; }        //GS or CS
	public string MasterId { get; set; }
	public string pkcs7SignData { get; set; }
	public bool SHWorking { get; set; }
	public string ResultValue { get; set; }
	public Dictionary<string, ManualResetEvent> SHRequest { get; set; }
  }

  public class SHServiceController : ApiController
  {
	Connection con = null;
	NLog.Logger log = LogManager.GetLogger<SHServiceController>();
	// POST api/<controller>
	public string Post([FromBody]ScrapInfo scrapInfo)
	{
	  var json = "";
	  ScrapResult rs = new ScrapResult();
	  try
	  {
		// The indexer throws KeyNotFoundException for an unknown con_id, which lands in the catch
		// and returns a "fail" result carrying the exception message.
		con = Session.Connections[scrapInfo.con_id];
		// A fresh unsignalled event replaces any earlier one on this connection before the push,
		// so a signal left from a previous request can't end this wait.
		con.ScrapRequest = new ManualResetEvent(false);
	  }
	  catch (Exception e)
	  {
		log.Error(e, "Post 접속한 사용자 없음");
		rs.return_value = "";
		rs.result = "fail";
		rs.result_message = e.Message;
		json = Newtonsoft.Json.JsonConvert.SerializeObject(rs);
		return json;
	  }

	  con.ScrapRequest.Reset();
	  var hubContext = Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.GetHubContext<SignalHub>();
	  hubContext.Clients.Client(scrapInfo.con_id).PushScrapResult(scrapInfo);
	  // WaitOne returns false after 60 seconds, but OTPNumber is still read either way, so on
	  // timeout the result is "fail" with whatever value the field held.
	  bool answered = con.ScrapRequest.WaitOne(TimeSpan.FromSeconds(60));
	  rs.return_value = con.OTPNumber;
	  rs.result = answered ? "success" : "fail";
	  rs.result_message = answered ? "" : "OTP 응답 시간 초과";
	  // Clearing the OTP keeps it from being returned again by the next request on this
	  // connection.
	  con.OTPNumber = null;
	  json = Newtonsoft.Json.JsonConvert.SerializeObject(rs);
	  CommonCryptoProvider ccp = new CommonCryptoProvider();
	  log.Info(ccp.EncryptString(json));

	  return json;
	}

	public string Beautify(string jsonString)
	{
	  return Newtonsoft.Json.Linq.JToken.Parse(jsonString).ToString(Newtonsoft.Json.Formatting.Indented);
	}
  }
}
