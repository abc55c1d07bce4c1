/*
 * Holds process-wide settings and a string encryptor. AppInfo is a set of static flags and ports
 * assigned at runtime. CommonCryptoProvider wraps one static BlowfishX instance that every
 * constructor re-keys with the same eight-part key. Configuration's static constructor finds the
 * application directory, then loads Config\AMSConfig.xml from its parent into a profile that every
 * property reads and writes, each with a default used when the key is absent.
 */
using FAF.Common;
using FAF.Common.Profile;
using FAF.DbService.Interface;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace InsideBankS.Server
{
  public class AppInfo
  {

	/// <summary>
	/// Returns the same instance; all other members are static.
	/// </summary>
	public AppInfo Value()
	{
	  return this;
	}
	public static bool IsDebug { get; set; }
	public static string ServerPort { get; set; }

	public static string TcpChannelPort { get; set; }
	public static string SHB_URL { get; set; }
	public static bool IsFirmBanking { get; set; }

	public static bool NetDivisionYn { get; set; }
  }

  internal class CommonCryptoProvider : IDbCryptoProvider
  {
	#region private 변수

	static private FAF.Crypto.Customize.BlowfishX _blowfishX = new FAF.Crypto.Customize.BlowfishX();

	#endregion

	#region 암복호화 키

	static private string A { get { return "KEY_PART_A"; } }
	static private string B { get { return "KEY_PART_B"; } }
	static private string C { get { return "KEY_PART_C"; } }
	static private string D { get { return "KEY_PART_D"; } }
	static private string E { get { return "KEY_PART_E"; } }
	static private string F { get { return "KEY_PART_F"; } }
	static private string G { get { return "KEY_PART_G"; } }
	static private string H { get { return "KEY_PART_H"; } }

	#endregion

	#region 생성자/소멸자
	public CommonCryptoProvider()
	{
	  Initialize();
	}

	private void Initialize()
	{
	  // The key is A through H concatenated in that order. Changing any part or the order changes
	  // the key, and text encrypted before will no longer decrypt to the same value.
	  _blowfishX.SetKey(A + B + C + D + E + F + G + H);
	}

	#endregion

	#region Public 메소드

	public string EncryptString(string szIn)
	{
	  try
	  {
		// Any exception is traced and null is returned, so callers can get null instead of
		// ciphertext.
		return _blowfishX.EncryptString(szIn);

	  }
	  catch (Exception ex)
	  {
		Trace.WriteLine(ex.ToString());
		return null;
	  }
	}

	/// <summary>
	/// 문자열 복호화
	/// </summary>
	/// <param name="szIn"></param>
	/// <returns></returns>
	public string DecryptString(string szIn)
	{
	  try
	  {
		// On failure the input is returned unchanged, so a caller cannot tell a failed decryption
		// from plaintext that was passed in.
		return _blowfishX.DecryptString(szIn);
	  }
	  catch (Exception ex)
	  {
		Trace.WriteLine(ex.ToString());
		return szIn;
	  }
	}

	#endregion
  }


  public static class Configuration
  {
	static private FAF.Common.Profile.Profile _profile = null;
	static private readonly string _SectionService = "SERVICE";
	static private readonly string _SectionWinService = "WINSERVICE";
	static private string _AppDirectory = string.Empty;
	static private string _InsideBankDirectory = string.Empty;

	static public string AppDirectory
	{
	  get
	  {
		return _AppDirectory;
	  }
	}

	static Configuration()
	{

	  // CodeBase is a URI; its path is unescaped so a space stored as %20 becomes a real space
	  // before the directory is taken.
	  var uri = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
	  _AppDirectory = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

	  // The profile lives under the parent of the application directory, not the application
	  // directory itself.
	  _InsideBankDirectory = Path.GetFullPath(Path.Combine(_AppDirectory, @"../"));

	  Initialize();

	}



	public static int Initialize()
	{
	  try
	  {
		// Once a profile exists, repeat calls return 0 without reloading; any failure yields -91,
		// which the static constructor ignores.
		if (_profile != null) return 0;

		if (!Directory.Exists(_InsideBankDirectory + "\\" + "Config"))
		  Directory.CreateDirectory(_InsideBankDirectory + "\\" + "Config");

		_profile = new FAF.Common.Profile.Xml(_InsideBankDirectory + "\\" + @"Config\AMSConfig.xml");

		if (!File.Exists(_InsideBankDirectory + "\\" + @"Config\AMSConfig.xml"))
		{
		  // With no file yet, the default "N" is read and written back, so the profile stores at
		  // least this key.
		  ConfigChangeNy = ConfigChangeNy;
		}
	  }
	  catch (Exception)
	  {
		return -91;
	  }
	  return 0;
	}

	public static string ConfigChangeNy
	{
	  get
	  {
		return _profile.GetValue(_SectionService, "ConfigChangeNy", "N");
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "ConfigChangeNy", value);
	  }
	}

	public static bool IsDebug
	{
	  get
	  {
		return _profile.GetValue(_SectionService, "IsDebug", false);
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "IsDebug", value);
	  }
	}

	public static string SignalServerPort
	{
	  get
	  {
		// The default "7005" covers a missing key, and the empty check covers a stored empty
		// value; SignalServerPort2 does the same with "7006".
		string szValue = _profile.GetValue(_SectionService, "SignalServerPort", "7005");
		if (string.IsNullOrEmpty(szValue))
		{
		  szValue = "7005";
		}
		return szValue;
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "SignalServerPort", value);
	  }
	}

	public static string SignalServerPort2
	{
	  get
	  {
		string szValue = _profile.GetValue(_SectionService, "SignalServerPort2", "7006");
		if (string.IsNullOrEmpty(szValue))
		{
		  szValue = "7006";
		}
		return szValue;
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "SignalServerPort2", value);
	  }
	}

	public static string TcpChannelPort
	{
	  get
	  {
		return _profile.GetValue(_SectionService, "TcpChannelPort", "");
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "TcpChannelPort", value);
	  }
	}

	public static string SHB_URL
	{
	  get
	  {
		return _profile.GetValue(_SectionService, "SHB_URL", "https://bizbank.bank.example/serviceEndpoint/httpDigital");
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "SHB_URL", value);
	  }
	}

	public static bool IsFirmBanking
	{
	  get
	  {
		return _profile.GetValue(_SectionService, "IsFirmBanking", false);
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "IsFirmBanking", value);
	  }
	}

	public static bool SignalServerSSLUse
	{
	  get
	  {
		// This flag defaults to true, unlike the other boolean settings here.
		return _profile.GetValue(_SectionService, "SignalServerSSLUse", true);
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "SignalServerSSLUse", value);
	  }
	}

	public static bool IsNetDivision
	{
	  get
	  {
		return _profile.GetValue(_SectionService, "IsNetDivision", false);
	  }
	  set
	  {
		_profile.SetValue(_SectionService, "IsNetDivision", value);
	  }
	}


	public static string ScrapServiceUri
	{
	  get
	  {
		// IsScrapTest picks the test script address over the service address. The property has no
		// setter, so the flag is only read here.
		bool isScrapTest = _profile.GetValue(_SectionService, "IsScrapTest", false);
		string url = @"https://down.scrapvendor.example/down/mws/big/service";
		if (isScrapTest)
		{
		  url = @"https://down.scrapvendor.example/down/mws/big/testScript";
		}
		return url;
	  }

	}


  }
}
