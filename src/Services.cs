/*
 * Static holder exposing one shared FirmBankingService through FB.
 */
namespace InsideBankS.Server
{
  public static class Services
  {
	public static FirmBankingService FB { get; set; }
  }
}
