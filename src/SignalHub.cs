using System.Threading.Tasks;
using InsideBankS.Server;
using Microsoft.AspNet.SignalR;

namespace FAF.Service.SignalR
{
  /// <summary>
  /// 스크랩 클라이언트 허브 : 접속한 클라이언트를 Session.Connections에 둔다.
  /// </summary>
  public class SignalHub : Hub
  {
	public override Task OnConnected()
	{
	  lock (Session.Connections)
	  {
		Session.Connections[Context.ConnectionId] = new Connection();
	  }
	  return base.OnConnected();
	}

	public override Task OnDisconnected(bool stopCalled)
	{
	  lock (Session.Connections)
	  {
		Session.Connections.Remove(Context.ConnectionId);
	  }
	  return base.OnDisconnected(stopCalled);
	}

	/// <summary>
	/// 클라이언트가 보낸 OTP를 저장하고 대기 중인 스크랩 요청(SHServiceController.Post)을 깨운다.
	/// </summary>
	public void SetOTPNumber(string otpNumber)
	{
	  Connection con = Session.Connections[Context.ConnectionId];
	  con.OTPNumber = otpNumber;
	  if (con.ScrapRequest != null)
		con.ScrapRequest.Set();
	}
  }
}
