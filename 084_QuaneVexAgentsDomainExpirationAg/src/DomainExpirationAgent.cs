/*
 * Reads the domain, an optional whois server and an optional day threshold from Parameter, then
 * passes them with a fresh Result to DomainExpiryFuncs.startProcedure, which fills that Result in
 * place. When isParameterEmpty reports no domain, the state is Ignore and no check runs. Any
 * exception that reaches this method becomes Critical with an "unknowniniterr" value.
 */
using System;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.DomainExpirationAgent{
	[Agent("DomainExpirationAgent", "72ACA21D-984B-493E-90AE-B3DEEFBC652B", true, Author = "John Sample", Version = "1.0.0.367", CreateDate = "14.01.2014", Category = "Network")]
	public class DomainExpirationAgent : GenericAgent {
		
		private const string UNKNOWN_ERROR = "DomainExpiryCheck: Unknown Error occured.";

		private static readonly ILog log4 = LogManager.GetLogger(typeof(DomainExpirationAgent));


		public override Result execute() {
			var result = new Result("main", 1, this.Guid);

			try {
			    
				if (no_arguments()) {
					result.State = ResultState.Ignore;
					
					return result;
				}

				var domain = Parameter["domain"];
				string whoisserver = null;
				
				if (!isParameterEmpty("whoisserver")) {
					whoisserver = Parameter["whoisserver"];
				}
				
				// -1 means no threshold, since startProcedure only applies values above zero.
				// Convert.ToInt16 throws for non-numeric text or values past 32767, which lands in
				// the catch below.
				var customerthreshold = -1;
				
				if (!isParameterEmpty("customerthreshold")) {
					customerthreshold = Convert.ToInt16(Parameter["customerthreshold"]);
				}

				var domexfuncs = new DomainExpiryFuncs();

				domexfuncs.startProcedure(domain, whoisserver, customerthreshold, result);
			} catch (Exception ex) {
				log4.Error( UNKNOWN_ERROR + Environment.NewLine + ex.Message, ex );

				result.Message = UNKNOWN_ERROR;
				result.State = ResultState.Critical;

				result.addValue("unknowniniterr", new ResultValue(result.State));
			}

			return result;
		}

    	/// <summary>
    	///     Checks if no arguments were given
    	/// </summary>
		private bool no_arguments() {
			return isParameterEmpty("domain");
		}
	}
}
