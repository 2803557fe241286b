/*
 * Groups the parsed supply list with the redundancy text; analyzeXMLResult sets both, starting the
 * redundancy at N/A so the report's checks see a value even without a redundancy entry.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.HPiloPowerSupplyAgent
{
	public class HPPowerSupplyHealth
	{
		#region Fields (2) 

		private List<HPPowerSupply> supplies;
		private string redundancyState;

		#endregion Fields 

		#region Properties (2) 

		public List<HPPowerSupply> Supplies
		{
			get
			{
				return supplies;
			}
			set
			{
				supplies = value;
			}
		}

		public string RedundancyState
		{
			get
			{
				return redundancyState;
			}
			set
			{
				redundancyState = value;
			}
		}
		#endregion Properties 
	}
}
