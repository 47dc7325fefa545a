/*
 * Holds one crash report: when it happened, its platform and its details.
 */
using System;

namespace Common.Models
{
	public class Crash
	{
		public DateTime Date { get; set; }
		public string Platform { get; set; }
		public string Details { get; set; }
	}
}
