/*
 * Works out how many days remain before a domain's registration expires by querying a whois server
 * over TCP port 43 and scanning each reply line for a known expiry label with a date.
 * startProcedure drives the run: it strips URL prefixes, confirms the name resolves in DNS, and
 * picks a server (the given one, a fixed per-TLD table, or the TLD's whois-servers.net name). It
 * then queries that server and retries against whois.markmonitor.com when no date was found.
 * Instance fields carry the domain, chosen server, match flag and parsed date between these steps.
 * The outcome, judged against an optional day threshold, goes into the caller's Result as named
 * values and a text message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.DomainExpirationAgent {
	
	/// <summary>
	///     Usefull functions to help with Domain-Expirations
	/// </summary>
        internal class DomainExpiryFuncs {
			
		/// <summary>
		/// Uses the agent class as the logger name, so entries from both classes appear under one
		/// logger.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(DomainExpirationAgent));
		private const string DOMAINHEADER = "Domain-Expiry-Check";
		private const string HEADLINE = "---------------------";
		private const string EXPIRY_COMING = "ERROR: Domain {0} expires in {1} days!";
		private const string EXPIRY_OKAY = "Okay: Domain {0} expires in {1} days.";
		private const string NO_EXPIRY_DATE_FOUND = "There is no expiry-date in the \"whois\"-result for {0}.";
		private const string NO_EXPIRY_DATE_FOUND_SELECT_ANOTHER = "There is no expiry-date in the \"whois\"-result. " +
																   "Please select another \"Whois\"-Server or " +
																   "leave the field blank.";
		private const string ERROR_INVALID_WHOIS = "Invalid WHOIS-Server.";
		private const string ERROR_DOMAIN = "Invalid Domain: {0}.";
		private const string ERROR_UNKNOWN = "An unknown error occured.";


		private string expirationString;

		/// <summary>
		/// Expiry labels, each tried as a case-insensitive regular expression on every reply line.
		/// On a match the date is read from the line's first digit onward, wherever the label sits,
		/// so a digit before the label would be taken instead.
		/// </summary>
		private string[] patternarray = new[] {
			"expiration date",
			"expiry date",
			"domain_datebilleduntil",
			"Connected ",
			"paid-till",
			"Domain expires",
			"Expire Date"
		};

		private string[] domainpattern = new[] {
			"http://www.",
			"http://",
			"www."
		};

		/// <summary>
		/// Collects the header and status lines; its text becomes result.Message at the end of
		/// startProcedure and on the DNS-failure return.
		/// </summary>
		private StringBuilder oldmessage;

		/// <summary>
		/// Parsed expiry moment, meaningful only while hit is true.
		/// </summary>
		private DateTime expiryDate;

		/// <summary>
		/// Set once a reply line yields a date. It is reset before each whois query, so after the
		/// retry it reflects the markmonitor reply only.
		/// </summary>
		private bool hit;

		private string domain;

		/// <summary>
		/// Server for the first query: the caller's value, else the per-TLD table entry, which is
		/// null for unlisted TLDs. In that case performWhoIs falls back to the whois-servers.net
		/// name.
		/// </summary>
		private string whoisServer;

		/// <summary>
		/// Whole days to expiry, or -1 when no date was found. Each read recomputes from the
		/// current clock, so the value written to the result and the one in the message come from
		/// separate reads.
		/// </summary>
		private int ExpiryInDays {
			get {
				if (hit) {
					return getDistanceInDays();
				}

				return -1;
			}
		}

		/// <summary>
		/// When true, startProcedure skips the markmonitor retry and takes the "ownWhois" branches
		/// for a missing date.
		/// </summary>
		private bool userSetsWhois;

	  /// <summary>
	  /// Set just before the retry; it makes performWhoIs use the passed server and adds a
	  /// "markmonitor" flag to the status value.
	  /// </summary>
	  private bool secondTryMarkMonitor;
	  
	  /// <summary>
	  /// The caller's Result, stored by startProcedure; that method also writes through its own
	  /// parameter of the same name.
	  /// </summary>
	  private QuaneVex.DataTypes.Agents.Result result;

        /// <summary>
        /// DateTime.TryParse with the current culture; on failure the out value is
        /// DateTime.MinValue, which searchExpiryDate treats as "no date".
        /// </summary>
        private DateTime convertStrangeToDateTime(string strangeDateTime)
        {
            DateTime dateTime;
            DateTime.TryParse(strangeDateTime, out dateTime);
            return dateTime;
        }
        /// <summary>
        /// Scans one reply line against every label. Example: "Registry Expiry Date:
        /// 2031-08-13T04:00:00Z" matches "expiry date" ignoring case, the first digit starts
        /// "2031-08-13T04:00:00Z", and that text goes to TryParse. All labels are tried, so a later
        /// label matching the same line can replace an earlier parse.
        /// </summary>
        private void searchExpiryDate(string remoteLine)
        {
            expirationString = null;
            foreach (string searchPattern in patternarray)
            {
                if (Regex.IsMatch(remoteLine, searchPattern, RegexOptions.IgnoreCase))
                {
                    expirationString = remoteLine;
                    string dateString;
                    try
                    {
                        // IndexOfAny returns -1 on a line with no digit, and Substring(-1) throws
                        // ArgumentOutOfRangeException, which moves on to the next label.
                        dateString = expirationString.Substring( expirationString.IndexOfAny(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        continue;
                    }
                    // If ")" appears anywhere in the remainder, exactly one trailing character is
                    // dropped, which removes a closing bracket only when it is last.
                    if (dateString.Contains(")") == true)
                    {
                        dateString = dateString.Substring(0, dateString.Length - 1);
                    }
                    var parsedDate = convertStrangeToDateTime(dateString);
                    // Only a successful parse sets hit; lines whose date text fails to parse leave
                    // earlier results untouched.
                    if (parsedDate != DateTime.MinValue)
                    {
                        expiryDate = parsedDate;
                        hit = true;
                    }
                }
            }
        }
		
		private void trimDomain() {
			expirationString = null;
			foreach (string searchPattern in domainpattern) {
				if (Regex.IsMatch(domain, searchPattern, RegexOptions.IgnoreCase) ) {
					if (domain.StartsWith(searchPattern, StringComparison.OrdinalIgnoreCase)) {
						domain = domain.Substring(searchPattern.Length);
					}
				}
			}
		}
		
		/// <summary>
		/// Reports whether the name resolves in DNS. Only SocketException becomes false; other
		/// exceptions from Dns.GetHostEntry, such as for an empty or over-long name, pass through
		/// startProcedure to its caller.
		/// </summary>
		private bool checkdomain() {
			try {
				Dns.GetHostEntry(domain);	
			} catch (SocketException ) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Runs one whois query and feeds reply lines to searchExpiryDate until a date is found. On
		/// the first try it uses the stored server or the TLD's whois-servers.net name. On the
		/// retry it uses the argument, or that same fallback when the argument is null or empty.
		/// </summary>
		private void performWhoIs(string hereWhoisServer) {
			
			StringBuilder sb = new StringBuilder();
			
			TcpClient tcpClient = null;
			if (!secondTryMarkMonitor) {
				tcpClient = new TcpClient(whoisServer ?? getWhoisServer(domain),43);
			} else {
				
				if (!String.IsNullOrEmpty(hereWhoisServer)) {
					tcpClient = new TcpClient(hereWhoisServer, 43);
				} else {
					tcpClient = new TcpClient(getWhoisServer(domain), 43);
				}
			}
			
			var networkStream = tcpClient.GetStream();
			var BUF = new BufferedStream(networkStream);
			var output = new StreamWriter(BUF);

			// The whois request is just the name on one line. The flush sends it before reading,
			// and the server closing the connection ends the loop through EndOfStream.
			output.WriteLine(domain);
			output.Flush();
			var input = new StreamReader(BUF);

			// Cleared here so a retry starts without the previous query's match.
			hit = false;
				while (!input.EndOfStream) {
					var strLine = input.ReadLine();
					sb.AppendLine(strLine);
					
					// After a hit the remaining lines are still read, draining the reply, but not
					// searched, so the first line that yields a date fixes expiryDate.
					if (!hit) {
						searchExpiryDate(strLine);
					}
				}
				
				BUF.Close();
				networkStream.Close();
				tcpClient.Close();
		}
		/// <summary>
		/// Text after the last dot, e.g. "mail.example.de" gives "de". With no dot LastIndexOf
		/// returns -1 and the whole string comes back.
		/// </summary>
		private string getTLD(string internalDomain) {

		    var position = internalDomain.LastIndexOf('.');

			var retVal = internalDomain.Substring(position + 1);
			return retVal; 
		}
		
		/// <summary>
		/// Days from now to expiryDate, rounded to the nearest whole day by Convert.ToInt32, with
		/// halves going to the even number. For example, 10.6 days gives 11, and a date 3.2 days
		/// past gives -3.
		/// </summary>
		private int getDistanceInDays() {
			var subDateTime = expiryDate.Subtract(DateTime.Now);
			
			return Convert.ToInt32(subDateTime.TotalDays);
		}
		/// <summary>
		/// Builds the whois-servers.net name for the TLD, e.g. "example.de" gives
		/// "de.whois-servers.net".
		/// </summary>
		private string getWhoisServer(string internalDomain) {
			var retVal = getTLD(internalDomain) + ".whois-servers.net";
			return retVal;
		}
		
		/// <summary>
		/// Looks up a fixed server for the text after the last dot. Unlisted TLDs return null,
		/// which startProcedure stores and performWhoIs replaces with the whois-servers.net name.
		/// </summary>
		private string getWhoisServerFromList(string internalDomain) {
			var tldString = getTLD(internalDomain);
			
			string retVal = null;
			switch(tldString) {
				case "ac" : retVal = "whois.nic.ac";
					break;
				case "ae" : retVal = "whois.aeda.net.ae";
					break;
				case "aero" : retVal = "whois.aero";
					break;
				case "af" : retVal = "whois.nic.af";
					break;
				case "ag" : retVal = "whois.nic.ag";
					break;
				case "al" : retVal = "whois.ripe.net";
					break;
				case "am" : retVal = "whois.amnic.net";
					break;
				case "as" : retVal = "whois.nic.as";
					break;
				case "asia" : retVal = "whois.nic.asia";
					break;
				case "at" : retVal = "whois.nic.at";
					break;
				case "au" : retVal = "whois.aunic.net";
					break;
				case "ax" : retVal = "whois.ax ";
					break;
				case "az" : retVal = "whois.ripe.net";
					break;
				case "ba" : retVal = "whois.ripe.net";
					break;
				case "be" : retVal = "whois.dns.be";
					break;
				case "bg" : retVal = "whois.register.bg";
					break;
				case "bi" : retVal = "whois.nic.bi";
					break;
				case "biz" : retVal = "whois.neulevel.biz";
					break;
				case "bj" : retVal = "www.nic.bj";
					break;
				case "br" : retVal = "whois.nic.br";
					break;
				case "br.com" : retVal = "whois.centralnic.com";
					break;
				case "bt" : retVal = "whois.netnames.net";
					break;
				case "by" : retVal = "whois.cctld.by";
					break;
				case "bz" : retVal = "whois.belizenic.bz";
					break;
				case "ca" : retVal = "whois.cira.ca";
					break;
				case "cat" : retVal = "whois.cat";
					break;
				case "cc" : retVal = "whois.nic.cc";
					break;
				case "cd" : retVal = "whois.nic.cd";
					break;
				case "ch" : retVal = "whois.nic.ch";
					break;
				case "ck" : retVal = "whois.nic.ck";
					break;
				case "cl" : retVal = "whois.nic.cl";
					break;
				case "cn" : retVal = "whois.cnnic.net.cn";
					break;
				case "cn.com" : retVal = "whois.centralnic.com";
					break;
				case "co" : retVal = "whois.nic.co";
					break;
				case "co.nl" : retVal = "whois.co.nl";
					break;
				case "com" : retVal = "whois.verisign-grs.com";
					break;
				case "coop" : retVal = "whois.nic.coop";
					break;
				case "cx" : retVal = "whois.nic.cx";
					break;
				case "cy" : retVal = "whois.ripe.net";
					break;
				case "cz" : retVal = "whois.nic.cz";
					break;
				case "de" : retVal = "whois.denic.de";
					break;
				case "dk" : retVal = "whois.dk-hostmaster.dk";
					break;
				case "dm" : retVal = "whois.nic.cx";
					break;
				case "dz" : retVal = "whois.nic.dz";
					break;
				case "edu" : retVal = "whois.educause.net";
					break;
				case "ee" : retVal = "whois.tld.ee";
					break;
				case "eg" : retVal = "whois.ripe.net";
					break;
				case "es" : retVal = "whois.nic.es";
					break;
				case "eu" : retVal = "whois.eu";
					break;
				case "eu.com" : retVal = "whois.centralnic.com";
					break;
				case "fi" : retVal = "whois.ficora.fi";
					break;
				case "fo" : retVal = "whois.nic.fo";
					break;
				case "fr" : retVal = "whois.nic.fr";
					break;
				case "gb" : retVal = "whois.ripe.net";
					break;
				case "gb.com" : retVal = "whois.centralnic.com";
					break;
				case "gb.net" : retVal = "whois.centralnic.com";
					break;
				case "qc.com" : retVal = "whois.centralnic.com";
					break;
				case "ge" : retVal = "whois.ripe.net";
					break;
				case "gl" : retVal = "whois.nic.gl";
					break;
				case "gm" : retVal = "whois.ripe.net";
					break;
				case "gov" : retVal = "whois.nic.gov";
					break;
				case "gr" : retVal = "whois.ripe.net";
					break;
				case "gs" : retVal = "whois.nic.gs";
					break;
				case "hk" : retVal = "whois.hknic.net.hk";
					break;
				case "hm" : retVal = "whois.registry.hm";
					break;
				case "hn" : retVal = "whois2.afilias-grs.net";
					break;
				case "hr" : retVal = "whois.dns.hr";
					break;
				case "hu" : retVal = "whois.nic.hu";
					break;
				case "hu.com" : retVal = "whois.centralnic.com";
					break;
				case "id" : retVal = "whois.pandi.or.id";
					break;
				case "ie" : retVal = "whois.domainregistry.ie";
					break;
				case "il" : retVal = "whois.isoc.org.il";
					break;
				case "in" : retVal = "whois.inregistry.net";
					break;
				case "info" : retVal = "whois.afilias.info";
					break;
				case "int" : retVal = "whois.isi.edu";
					break;
				case "io" : retVal = "whois.nic.io";
					break;
				case "iq" : retVal = "vrx.net";
					break;
				case "ir" : retVal = "whois.nic.ir";
					break;
				case "is" : retVal = "whois.isnic.is";
					break;
				case "it" : retVal = "whois.nic.it";
					break;
				case "je" : retVal = "whois.je";
					break;
				case "jobs" : retVal = "jobswhois.verisign-grs.com";
					break;
				case "jp" : retVal = "whois.jprs.jp";
					break;
				case "ke" : retVal = "whois.kenic.or.ke";
					break;
				case "kg" : retVal = "whois.domain.kg";
					break;
				case "kr" : retVal = "whois.nic.or.kr";
					break;
				case "la" : retVal = "whois2.afilias-grs.net";
					break;
				case "li" : retVal = "whois.nic.li";
					break;
				case "lt" : retVal = "whois.domreg.lt";
					break;	
				case "lu" : retVal = "whois.restena.lu";
					break;
				case "lv" : retVal = "whois.nic.lv";
					break;
				case "ly" : retVal = "whois.lydomains.com";
					break;
				case "ma" : retVal = "whois.iam.net.ma";
					break;
				case "mc" : retVal = "whois.ripe.net";
					break;
				case "md" : retVal = "whois.nic.md";
					break;
				case "me" : retVal = "whois.nic.me";
					break;
				case "mil" : retVal = "whois.nic.mil";
					break;
				case "mk" : retVal = "whois.ripe.net";
					break;
				case "mobi" : retVal = "whois.dotmobiregistry.net";
					break;
				case "ms" : retVal = "whois.nic.ms";
					break;
				case "mt" : retVal = "whois.ripe.net";
					break;
				case "mu" : retVal = "whois.nic.mu";
					break;
				case "mx" : retVal = "whois.nic.mx";
					break;
				case "my" : retVal = "whois.mynic.net.my";
					break;
				case "name" : retVal = "whois.nic.name";
					break;
				case "net" : retVal = "whois.verisign-grs.com";
					break;
				case "nf" : retVal = "whois.nic.cx";
					break;
				case "ng" : retVal = "whois.nic.net.ng";
					break;
				case "nl" : retVal = "whois.domain-registry.nl";
					break;
				case "no" : retVal = "whois.norid.no";
					break;
				case "no.com" : retVal = "whois.centralnic.com";
					break;
				case "nu" : retVal = "whois.nic.nu";
					break;
				case "nz" : retVal = "whois.srs.net.nz";
					break;
				case "org" : retVal = "whois.pir.org";
					break;
				case "pl" : retVal = "whois.dns.pl";
					break;
				case "pr" : retVal = "whois.nic.pr";
					break;
				case "pro" : retVal = "whois.registrypro.pro";
					break;
				case "pt" : retVal = "whois.dns.pt";
					break;
				case "pw" : retVal = "whois.nic.pw";
					break;
				case "ro" : retVal = "whois.rotld.ro";
					break;
				case "ru" : retVal = "whois.tcinet.ru";
					break;
				case "sa" : retVal = "saudinic.net.sa";
					break;
				case "sa.com" : retVal = "whois.centralnic.com";
					break;
				case "sb" : retVal = "whois.nic.net.sb";
					break;
				case "sc" : retVal = "whois2.afilias-grs.net";
					break;
				case "se" : retVal = "whois.nic-se.se";
					break;
				case "se.com" : retVal = "whois.centralnic.com";
					break;
				case "se.net" : retVal = "whois.centralnic.com";
					break;
				case "sg" : retVal = "whois.nic.net.sg";
					break;
				case "sh" : retVal = "whois.nic.sh";
					break;
				case "si" : retVal = "whois.arnes.si";
					break;
				case "sk" : retVal = "whois.sk-nic.sk";
					break;
				case "sm" : retVal = "whois.nic.sm";
					break;
				case "st" : retVal = "whois.nic.st";
					break;
				case "so" : retVal = "whois.nic.so";
					break;
				case "su" : retVal = "whois.tcinet.ru";
					break;
				case "tc" : retVal = "whois.adamsnames.tc";
					break;
				case "tel" : retVal = "whois.nic.tel";
					break;
				case "tf" : retVal = "whois.nic.tf";
					break;
				case "th" : retVal = "whois.thnic.net";
					break;
				case "tj" : retVal = "whois.nic.tj";
					break;
				case "tk" : retVal = "whois.nic.tk";
					break;
				case "tl" : retVal = "whois.domains.tl";
					break;
				case "tm" : retVal = "whois.nic.tm";
					break;
				case "tn" : retVal = "whois.ati.tn";
					break;
				case "to" : retVal = "whois.tonic.to";
					break;
				case "tp" : retVal = "whois.domains.tl";
					break;
				case "tr" : retVal = "whois.nic.tr";
					break;
				case "travel" : retVal = "whois.nic.travel";
					break;
				case "tw" : retVal = "whois.twnic.net.tw";
					break;
				case "tv" : retVal = "whois.nic.tv";
					break;
				case "tz" : retVal = "whois.tznic.or.tz";
					break;
				case "ua" : retVal = "whois.ua";
					break;
				case "uk" : retVal = "whois.nic.uk";
					break;
				case "uk.com" : retVal = "whois.centralnic.com";
					break;
				case "uk.net" : retVal = "whois.centralnic.com";
					break;
				case "ac.uk" : retVal = "whois.ja.net";
					break;
				case "gov.uk" : retVal = "whois.ja.net";
					break;
				case "us" : retVal = "whois.nic.us";
					break;
				case "us.com" : retVal = "whois.centralnic.com";
					break;
				case "uy" : retVal = "nic.uy";
					break;
				case "uy.com" : retVal = "whois.centralnic.com";
					break;
				case "uz" : retVal = "whois.cctld.uz";
					break;
				case "va" : retVal = "whois.ripe.net";
					break;
				case "vc" : retVal = "whois2.afilias-grs.net";
					break;
				case "ve" : retVal = "whois.nic.ve";
					break;
				case "vg" : retVal = "whois.adamsnames.tc";
					break;
				case "ws" : retVal = "whois.website.ws";
					break;
				case "xxx" : retVal = "whois.nic.xxx";
					break;
				case "yu" : retVal = "whois.ripe.net";
					break;
				case "za.com" : retVal = "whois.centralnic.com";
					break;
				case "saarland" : retVal = "whois.nic.saarland";
					break;
			}
			
			return retVal; 	
		} 
		
		
		/// <summary>
		/// Runs the whole check, records it in the given Result and returns that same object. Steps
		/// run in a fixed order: trim, DNS check, server choice, query with optional retry, then
		/// evaluation only while State is still Ok. Every path ends with result.Message set from
		/// oldmessage and a "summary" value holding the final state.
		/// </summary>
		public Result startProcedure(string domain, string whoisserver, int customerthreshold, Result result) {
			this.domain = domain;
			this.result = result;
			
			oldmessage = new StringBuilder();
			// Trimming comes before the DNS check so that the lookup, the whois request and every
			// recorded "domain" value use the bare name.
			trimDomain();
			oldmessage.AppendLine(DOMAINHEADER);
			oldmessage.AppendLine(HEADLINE);
			
			if (!checkdomain()) {
				// An unresolvable name ends the run as Critical with an "errordomain" value naming
				// the domain, and no whois query is made.
				result.State = ResultState.Critical;
			
				var rvObject = new ResultValue(result.State);
				rvObject.addValue("domain", this.domain);
			
				log4.Error(ERROR_DOMAIN + Environment.NewLine);
				result.addValue("errordomain", rvObject);
				oldmessage.AppendLine( string.Format(ERROR_DOMAIN, this.domain) );
				result.Message = oldmessage.ToString();
				var rvSummery = new ResultValue(result.State);
				result.addValue("summary", rvSummery);
				return result;
			}
			
			// An empty or null parameter means the built-in table is used, which can still leave
			// whoisServer null.
			if (String.IsNullOrEmpty(whoisserver)) {
				whoisServer = getWhoisServerFromList(this.domain);

			} else {
				whoisServer = whoisserver;
			}
			
			try {
				performWhoIs(null);
				
				// The retry runs only when the first reply gave no date. A server error on the
				// first query skips it, since the exception leaves the try block.
				if (!hit && !userSetsWhois) {
					secondTryMarkMonitor = true;
					performWhoIs("whois.markmonitor.com");
				}
				
			} catch (SocketException socketException) {
				// Connection failures, such as an unknown host name or a refused port, become
				// Critical. The recorded "whois" is the caller's parameter, which is null or empty
				// when no server was supplied.
				result.State = ResultState.Critical;

				log4.Error(ERROR_INVALID_WHOIS + Environment.NewLine + socketException.Message, socketException);

				var rvObject = new ResultValue(result.State);
				rvObject.addValue("whois", whoisserver);
				rvObject.addValue("errMsg", socketException.Message);

				result.addValue("invalidwhoisserv", rvObject);
				oldmessage.AppendLine(ERROR_INVALID_WHOIS);
			} catch (Exception exception) {
				// Any other failure, for example while reading the reply, becomes Critical with an
				// "unknownexecerr" value.
				result.State = ResultState.Critical;
				
				log4.Error( ERROR_UNKNOWN +Environment.NewLine + exception.Message, exception );
				
				result.addValue("unknownexecerr", new ResultValue(ResultState.Critical));
		    	oldmessage.AppendLine(ERROR_UNKNOWN);
				
			}
			
			// Evaluation happens only while State equals Ok; a Critical from either catch skips
			// it, leaving just the error text in the message.
			if (result.State == ResultState.Ok) {
				
				// Thresholds of zero or below, including the agent's default of -1, mean no limit,
				// so a found date is always reported as Ok.
				if (customerthreshold > 0) {
					if (hit) {
						// Ok needs strictly more days than the threshold. Example with threshold
						// 30: 45 days left is Ok, while exactly 30 or fewer, including negative
						// counts for a past date, falls to the Critical branch.
						if (customerthreshold < ExpiryInDays ) {
							result.State = ResultState.Ok;
							
							var rvObject = new ResultValue(result.State);
						
							rvObject.addValue("domain", this.domain);
							rvObject.addValue("expirydate", expiryDate.ToString());
							rvObject.addValue("timeleft", ExpiryInDays);
							rvObject.addValue("whois", whoisServer);
							
							if (secondTryMarkMonitor) {
								rvObject.addValue("markmonitor", 1);
							}
							
							result.addValue("domainstatus", rvObject);
							oldmessage.AppendLine( string.Format(EXPIRY_OKAY, this.domain, ExpiryInDays) );
						} else {
							// Within the threshold the state is Critical, with "timeCritleft"
							// instead of "timeleft" and an "expirywarning" flag on the status
							// value.
							result.State = ResultState.Critical;
					
							var rvObject = new ResultValue(result.State);
					
							rvObject.addValue("domain", this.domain);
							rvObject.addValue("expirydate", expiryDate.ToString());
							rvObject.addValue("timeCritleft", ExpiryInDays);
							rvObject.addValue("whois", whoisServer);
							
							if (secondTryMarkMonitor) {
								rvObject.addValue("markmonitor", 1);
							}
							
							rvObject.addValue("expirywarning", 1);
							
							result.addValue("domainstatus", rvObject);
							oldmessage.AppendLine( string.Format(EXPIRY_COMING, this.domain, ExpiryInDays) );
						}
				
						} else {
							
							// Finding no date in either reply is not treated as a failure: the
							// state stays Ok and the message says the whois result had no expiry
							// date.
							if (!userSetsWhois) {
								result.State = ResultState.Ok;
						
								var rvObject = new ResultValue(result.State);
						
								rvObject.addValue("domain", this.domain);
						
								rvObject.addValue("whois", whoisServer);
							
								if (secondTryMarkMonitor) {
									rvObject.addValue("markmonitor", 1);
								}
							
						
								result.addValue("domainstatus", rvObject);
						
								oldmessage.AppendLine( string.Format(NO_EXPIRY_DATE_FOUND, this.domain) );
								
							} else {
								result.State = ResultState.Ok;
						
								var rvObject = new ResultValue(result.State);
								rvObject.addValue("domain", this.domain);
								
								rvObject.addValue("ownWhois", 1);
							
								rvObject.addValue("whois", whoisServer);
							
								if (secondTryMarkMonitor) {
									rvObject.addValue("markmonitor", 1);
								}

							
								result.addValue("domainstatus", rvObject);
						
								oldmessage.AppendLine( string.Format(NO_EXPIRY_DATE_FOUND_SELECT_ANOTHER) );
						}
					
							
						}				
					
				
				} else {
					// Without a threshold, a found date is reported as Ok with the whole-day count
					// from ExpiryInDays.
					if (hit) {
						result.State = ResultState.Ok;
					
						var rvObject = new ResultValue(result.State);
					
						rvObject.addValue("domain", this.domain);
						rvObject.addValue("expirydate", expiryDate.ToString());
						rvObject.addValue("timeleft", ExpiryInDays);
						rvObject.addValue("whois", whoisServer);
						
						if (secondTryMarkMonitor) {
							rvObject.addValue("markmonitor", 1);
						}
					
						result.addValue("domainstatus", rvObject);
					
						oldmessage.AppendLine( string.Format(EXPIRY_OKAY, this.domain, ExpiryInDays) );
				
					} else {
					
						if (!userSetsWhois) {
							result.State = ResultState.Ok;
						
							var rvObject = new ResultValue(result.State);

							rvObject.addValue("domain", this.domain);

							rvObject.addValue("whois", whoisServer);
							
							if (secondTryMarkMonitor) {
								rvObject.addValue("markmonitor", 1);
							}
							

							
							result.addValue("domainstatus", rvObject);
						
							oldmessage.AppendLine( string.Format(NO_EXPIRY_DATE_FOUND, this.domain) );
							
						} else {
							result.State = ResultState.Ok;
						
							var rvObject = new ResultValue(result.State);
						
							rvObject.addValue("domain", this.domain);
						
							rvObject.addValue("ownWhois", whoisServer);
						
							rvObject.addValue("whois", whoisServer);

							result.addValue("domainstatus", rvObject);
						
							oldmessage.AppendLine( string.Format(NO_EXPIRY_DATE_FOUND_SELECT_ANOTHER, this.ExpiryInDays) );
						}
					}
				}
			}

		    // Every path except the DNS-failure return reaches this step, and that return does the
		    // same itself; the summary value carries whatever state the steps left.
		    result.Message = oldmessage.ToString();

			var rvSummery2 = new ResultValue(result.State);
			result.addValue("summary", rvSummery2);
			return result;
		}
		
	}
}
