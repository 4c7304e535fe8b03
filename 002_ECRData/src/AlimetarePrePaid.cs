/*
 * Plain data holder pairing a date with a decimal amount and a byte value.
 */
namespace ECRData {
	public class AlimetarePrePaid {
		public System.DateTime Data {get; set;}
		public decimal Suma {get; set;}
		public byte Plata {get; set;}
	}
}
