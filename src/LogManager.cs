/*
 * Builds one private NLog LogFactory and hands out loggers from it. The static constructor, which
 * runs before any GetLogger call, loads configLog\NLogConfig.xml from the application base
 * directory and escapes stray ampersands. It then feeds NLog a reader positioned on the first
 * <nlog> element, so the file may wrap that element in another root. When the file is missing, a
 * built-in configuration is used instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NLog;
using NLog.Config;

namespace InsideBankS.Server
{
  public class LogManager
  {
	static private readonly NLog.LogFactory _LoggerFactory = new NLog.LogFactory();
	/// <summary>
	/// Assigned only when the configuration load in the static constructor runs; otherwise
	/// GetNullLogger returns null.
	/// </summary>
	static private readonly NLog.Logger _nullLogger = null;
	static private readonly string logConfig = AppDomain.CurrentDomain.BaseDirectory + @"configLog\NLogConfig.xml"; 

	public static NLog.LogLevel MaxLevel { get; private set; }

	/// <summary>
	/// Matches an ampersand that does not already start an entity. "&amp;amp;" and "&amp;#38;" are
	/// left alone, while "a &amp; b" becomes "a &amp;amp; b"; a numeric reference with five digits
	/// such as "&amp;#12345;" falls outside {2,4} and is escaped too.
	/// </summary>
	const string badAmpersandRegex = @"&(?![a-zA-Z]{2,6};|#[0-9]{2,4};)";
	const string goodAmpersand = "&amp;";

	static LogManager()
	{
	  // The load is skipped when the factory already has a configuration.
	  if (Configuration == null)
	  {
		var replacedXml = CheckAndReplaceXmlStr(logConfig);
		using (System.IO.Stream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(replacedXml)))
		{
		  using (var reader = XmlReader.Create(stream))
		  {
			while (reader.Read())
			{
			  // Stopping on the <nlog> start element skips any wrapping root such as
			  // <LoggerInformation>.
			  if (reader.LocalName.Equals("nlog", StringComparison.OrdinalIgnoreCase) && reader.IsStartElement())
				break;
			}

			var xmlConfig = new XmlLoggingConfiguration(reader, logConfig);
			_LoggerFactory.Configuration = xmlConfig;

			_nullLogger = _LoggerFactory.CreateNullLogger();
		  }
		}
	  }
	}

	private static string CheckAndReplaceXmlStr(string filePath)
	{
	  string szResult = string.Empty;
	  try
	  {
		if (File.Exists(filePath))
		{
		  using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
		  {
			// The whole file is read as UTF-8 before the ampersand fix; the fallback text below is
			// not passed through the regex.
			szResult = new StreamReader(fs, System.Text.Encoding.UTF8).ReadToEnd();
		  }
		  
		  var r = new Regex(badAmpersandRegex);
		  return r.Replace(szResult, goodAmpersand);
		}	  

		// Fallback when the file is absent: an async-wrapped, daily-archived file target plus
		// console, event log and trace targets. Every logger at Trace and above writes to the
		// async file target and to "console".
		StringWriter stringWriter = new StringWriter();
		stringWriter.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
		stringWriter.WriteLine(@"<LoggerInformation>");
		stringWriter.WriteLine(@"<nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
		stringWriter.WriteLine(@"<targets>");

		stringWriter.WriteLine(@"<target name=""asyncFile"" xsi:type=""AsyncWrapper"">");
		stringWriter.WriteLine(@"<target name=""file"" xsi:type=""File""");
		stringWriter.WriteLine(@"layout=""[${time}][${level:uppercase=true}] ${message} ${exception:format=tostring}""");
		stringWriter.WriteLine(@"fileName=""Log\InsideBank.log""");
		stringWriter.WriteLine(@"archiveFileName=""C:\Log\Server\InsideBank.log.{#}.log""");
		stringWriter.WriteLine(@"archiveEvery=""Day""");
		stringWriter.WriteLine(@"archiveNumbering=""Date""");
		stringWriter.WriteLine(@"archiveDateFormat = ""yyyyMMdd """);
		stringWriter.WriteLine(@"concurrentWrites=""false""");
		stringWriter.WriteLine(@"keepFileOpen=""false""");
		stringWriter.WriteLine(@"encoding=""utf-8"" />");
		stringWriter.WriteLine(@"</target>");

		stringWriter.WriteLine(@"<target xsi:type=""Console""");
		stringWriter.WriteLine(@"name=""console""");
		stringWriter.WriteLine(@"layout=""[${time}] ${message} ${exception:format=tostring}"" />");

		stringWriter.WriteLine(@"<target xsi:type=""EventLog""");
		stringWriter.WriteLine(@"name=""eventlog""");
		stringWriter.WriteLine(@"layout=""${ message}""");
		stringWriter.WriteLine(@"machineName=""."""); //local computer
		stringWriter.WriteLine(@"source=""InsideBank""");
		stringWriter.WriteLine(@"log=""Application""  />"); //Windows event log type: Application, System or Security 

		stringWriter.WriteLine(@"<target xsi:type=""Trace"" name=""console"" layout=""[${ longdate}] [${logger}] [${level:uppercase=true}] :: ${message} ${exception:format=tostring}"" />");

		stringWriter.WriteLine(@"</targets>");

		stringWriter.WriteLine(@"<rules>");
		stringWriter.WriteLine(@"<logger name=""*"" minlevel=""Trace"" writeTo=""asyncFile"" />");
		stringWriter.WriteLine(@"<logger name=""*"" minlevel=""Trace"" writeTo=""console"" />");
		stringWriter.WriteLine(@"</rules>");

		stringWriter.WriteLine(@"</nlog>");
		stringWriter.WriteLine(@"</LoggerInformation>");
		szResult = stringWriter.ToString();	

	  }
	  catch (Exception ex)
	  {
		// On an exception only the trace is written, and whatever was read so far is returned,
		// possibly the empty string.
		Trace.WriteLine(ex.ToString());
	  }

	  return szResult;
	}

	/// <summary>
	/// NLog configuration
	/// </summary>
	public static LoggingConfiguration Configuration
	{
	  get
	  {
		return _LoggerFactory.Configuration;
	  }
	  set
	  {
		_LoggerFactory.Configuration = value;
	  }
	}

	/// <summary>
	/// Get logger.
	/// Logger의 수명은 길어도 상관없지만 Logger의 생성 비용이 큼 라이브서버에서는 지양.
	/// </summary>
	/// <param name="name"></param>
	/// <returns></returns>
	public static NLog.Logger GetLogger(string name)
	{
	  return _LoggerFactory.GetLogger(name);
	}

	/// <summary>
	/// Logger의 수명은 길어도 상관없지만 Logger의 생성 비용이 큼 라이브서버에서는 지양.
	/// </summary>
	/// <param name="loggerType"></param>
	/// <param name="name"></param>
	/// <returns></returns>
	public static NLog.Logger GetLogger(System.Type loggerType, string name)
	{
	  return _LoggerFactory.GetLogger(name, loggerType);
	}

	public static NLog.Logger GetLogger(System.Type loggerType)
	{
	  // The logger name is the type's full name, so GetLogger<T>() and GetLogger(typeof(T)) return
	  // loggers with the same name.
	  return _LoggerFactory.GetLogger(loggerType.ToString());
	}

	public static NLog.Logger GetLogger<T>()
	{
	  return _LoggerFactory.GetLogger(typeof(T).ToString());
	}

	public static NLog.Logger GetNullLogger()
	{
	  return _nullLogger;
	}
  }
}
