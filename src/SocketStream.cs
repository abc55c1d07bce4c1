using System;
using System.Text;

namespace InsideBankS.Net
{
  /// <summary>
  /// 펌뱅킹 전문
  /// 전송 형식 : 길이(ASCII 숫자 4자리, 뒤따르는 바이트 수) + 전문
  /// 전문 : 서비스 ID(4) + Key ID(20, 공백 채움) + 응답코드(3) + D블록, 문자열은 EUC-KR(949)
  /// ConnectionManager.Send()가 길이를 붙이고 SocketClient.Read()가 떼어낸다.
  /// </summary>
  public class SocketStream
  {
	public const int LENGTH_SIZE = 4;
	public const int HEADER_SIZE = 27;
	public static readonly Encoding EUCKR = Encoding.GetEncoding(949);

	private readonly byte[] _message;

	public SocketStream(byte[] message)
	{
	  _message = message;
	}

	private string GetField(int offset, int length)
	{
	  if (_message.Length < HEADER_SIZE)
		return "";
	  return EUCKR.GetString(_message, offset, length).Trim();
	}

	public string GetSCServiceID()
	{
	  return GetField(0, 4);
	}

	public string GetSCKeyID()
	{
	  return GetField(4, 20);
	}

	public string GetSCReturnCode()
	{
	  return GetField(24, 3);
	}

	public string GetDBlockEncodeString()
	{
	  return EUCKR.GetString(_message, Math.Min(HEADER_SIZE, _message.Length), Math.Max(0, _message.Length - HEADER_SIZE));
	}
  }
}
