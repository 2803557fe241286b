/*
 * Holds one power supply's label and status text as read from a SUPPLY element of the hponcfg
 * output; the status string decides whether that supply is reported as healthy.
 */
namespace QuaneVex.Agents.HPiloPowerSupplyAgent
{
	public class HPPowerSupply
	{
		#region Fields (2) 

		private string name;
		private string status;

		#endregion Fields 

		#region Constructors (1) 

		public HPPowerSupply(string name, string status)
		{
			this.name = name;
			this.status = status;
		}

		#endregion Constructors 

		#region Properties (2) 

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public string Status
		{
			get
			{
				return status;
			}
			set
			{
				status = value;
			}
		}

		#endregion Properties 
	}
}
