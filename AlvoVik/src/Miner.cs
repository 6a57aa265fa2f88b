/*
 * Defines an empty Miner class with only a default constructor.
 */
using OpenNETCF.Threading;

namespace AlvoVik
{
	public class Miner
	{
		public Miner()
		{
		}
	}
}
