/*
 * Checks the health of a router and writes the outcome into a Result, both as a text message and
 * as named ResultValue entries. getFritzHealth finds the gateway with a UPnP search, waiting on
 * oSignalEvent, which a helper thread sets after five seconds. It then reads the WAN services of
 * the found device through getStatusInfoFromService. getFritzBoxStatus instead calls the generated
 * SOAP service clients directly with credentials, while getVOIPClients and getWLANs list the phone
 * clients and SSIDs a caller can select. Both health methods keep byte counters in lastBytesSent
 * and lastBytesRec between calls, so traffic values appear from the second call on the same
 * instance; later queries are skipped when discovery or the first device query fails.
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using OpenSource.UPnP;
using FritzTR064.Generated;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using FritzTR064;
using System.Diagnostics;

namespace QuaneVex.Agents.FritzBoxHealthAgent
{
    /// <summary>
    /// Instances hold the discovery list and the byte-counter baselines, so traffic deltas need the
    /// same instance across calls. The certificate host set and its registration flag are static
    /// and shared by every instance.
    /// </summary>
    class FritzFuncs
    {
        #region Members
        static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(FritzBoxHealthAgent)); // Logging!

		/// <summary>
		/// Hosts for which isTrustedHost accepts a certificate even with SSL policy errors. Host
		/// names are compared case-insensitively. Every access locks on the set itself, and the
		/// shown code only ever adds entries to it.
		/// </summary>
		static readonly HashSet<string> trustedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Ensures the process-wide ServicePointManager callback is attached only once. It is read
		/// and written only while holding the lock on trustedHosts.
		/// </summary>
		static bool certCallbackRegistered = false;

		/// <summary>
		/// Filled by OnAddSink from the UPnP search callbacks, under a lock on the list.
		/// getFritzHealth clears it before searching and reads it after the wait.
		/// </summary>
		List<UPnPDevice> devices = new List<UPnPDevice>();
		/// <summary>
		/// Manual-reset event. waitForSearch sets it after its sleep; getFritzHealth waits on it
		/// and then resets it, so that the retry search blocks again.
		/// </summary>
		ManualResetEvent oSignalEvent = new ManualResetEvent(false);
		/// <summary>
		/// Address that OnAddSink looks for inside each discovered gateway's BaseURL;
		/// getFritzHealth sets it before starting the search.
		/// </summary>
		string ip = string.Empty;

		/// <summary>
		/// Cumulative counters from the previous call. A zero in either one means there is no
		/// baseline yet, so that call only stores the current totals. Both health methods read and
		/// write these same fields.
		/// </summary>
		ulong lastBytesSent = 0;
		ulong lastBytesRec = 0;
		#endregion

		#region agent methods
		/// <summary>
		/// Passes ignoreDSLState as false, so the DSL link status counts toward the verdict.
		/// </summary>
		public Result getFritzHealth(string ip, Result result)
		{
			return getFritzHealth(ip, false, result);
		}

		/// <summary>
		/// Runs the full status check with the DSL and LTE states both judged and offline-phone
		/// alerts turned off.
		/// </summary>
		public Result getFritzBoxStatus(string ip, string username, string password, string selectedVOIPClientsRAW, string selectedWlanRAW, string additionalChecksRAW, Result result)
		{
			return getFritzBoxStatus(ip, username, password, selectedVOIPClientsRAW, selectedWlanRAW, additionalChecksRAW, false, false, false, result);
		}
		#endregion agent methds


		#region service methods
		/// <summary>
		/// Main function to get the health of the fritz box
		/// </summary>
		/// <param name="ip">fritz box ip</param>
		/// <param name="ignoreDSLState">Boolean to ignore dsl state during health check</param>
		public Result getFritzHealth(string ip, bool ignoreDSLState, Result result)
		{
			StringBuilder standardOut = new StringBuilder();
			standardOut.AppendLine("FritzBox Health");
			standardOut.AppendLine("----------------------------------");

			// Replaced on every call, so Sent and Received are present only when a byte baseline
			// from an earlier call exists.
			result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percentage);

			try
			{
				// Stored in the field before the search starts, because OnAddSink compares each
				// discovered BaseURL against it.
				this.ip = ip;

				devices.Clear();

				// The control point reports each device it finds to OnAddSink on its own threads
				// while this method waits below.
				UPnPSmartControlPoint upnp = new UPnPSmartControlPoint(OnAddSink);
				upnp.Rescan();

				// The helper thread sleeps five seconds and then signals, which gives discovery
				// that long to collect devices.
				Thread search = new Thread(this.waitForSearch);
				search.Start();

				// Blocks until waitForSearch sets the event. Reset re-arms it so the second
				// attempt can wait again.
				oSignalEvent.WaitOne();
				oSignalEvent.Reset();

				if (devices.Count == 0)
				{
					// When nothing was found, waits 25 seconds and repeats a search of the same
					// shape. A missing device therefore takes about 35 seconds before the error is
					// reported.
					Thread.Sleep(25000);

					upnp = new UPnPSmartControlPoint(OnAddSink);
					upnp.Rescan();

					Thread search2 = new Thread(this.waitForSearch);
					search2.Start();

					oSignalEvent.WaitOne();
					oSignalEvent.Reset();

					// Still empty after the retry: Error with noFritz. Because the state is no
					// longer Ok, the status block below does not run.
					if (devices.Count == 0)
					{
						standardOut.AppendLine("--No FritzBox found with your ip");
						result.State = ResultState.Error;
						result.addValue("noFritz", new ResultValue(ResultState.Error));
					}
				}
			}
			catch (Exception e)
			{
				// An exception during discovery ends up here and, like finding no device, keeps
				// the status part from running.
				log4.Error("FritzBox v2 devicescan", e);
				standardOut.AppendLine("--Device scanning failed...");
				result.State = ResultState.Error;
				result.addValue("devScaErr", new ResultValue(ResultState.Error));
			}

			// Runs only while the state is still Ok, and that also depends on the state the caller
			// passed in.
			if (result.State == ResultState.Ok)
			{
				try
				{
					// A single status object collects fields from every matching service. Any
					// field that no service fills keeps its default.
					FritzStatus status = new FritzStatus();
					// Walks the embedded devices of each discovered root, and one level below
					// them. Services of the root device itself are never queried.
					foreach (UPnPDevice d in devices)
					{
						foreach (UPnPDevice ed in d.EmbeddedDevices)
						{
							foreach (UPnPService service in ed.Services)
							{
								// The result is reassigned because getStatusInfoFromService
								// returns the status object after filling it.
								status = this.getStatusInfoFromService(service, status);
							}
							log4.Debug("Embedded dev COunt:" + ed.EmbeddedDevices.Length.ToString());
							if (ed.EmbeddedDevices.Length > 0)
							{
								foreach (UPnPDevice dd in ed.EmbeddedDevices)
								{
									foreach (UPnPService service in dd.Services)
									{
										status = this.getStatusInfoFromService(service, status);
									}
								}
							}
						}
					}

					// The detail container itself stays at Information; the verdict is carried by
					// result.State and by the summaryState entry.
					ResultValue val = new ResultValue(ResultState.Information);

					bool hasError = false;

					standardOut.AppendLine("--Uptime: " + status.Uptime.ToString() + " seconds");
					standardOut.AppendLine("--External IP: " + status.ExternalIP);

					val.addValue("up", status.Uptime.ToString());
					val.addValue("ip", status.ExternalIP);

					// A physical-link verdict is given only when a value was read, and the
					// comparison with "up" ignores case. The raw strings are recorded either way.
					if (!String.IsNullOrEmpty(status.WanPhysicalLink))
					{
						if (status.WanPhysicalLink.ToLower() != "up")
						{
							//DOWN

							result.State = ResultState.Error;

							hasError = true;
							val.addValue("physStat", ResultState.Error);

							standardOut.AppendLine("--ERROR: Physical Link ( " + status.WanAccessType + " ) Status: " + status.WanPhysicalLink);
						}
						else
						{
							//UP
							val.addValue("physStat", ResultState.Ok);

							standardOut.AppendLine("--OK: Physical Link ( " + status.WanAccessType + " ) Status: " + status.WanPhysicalLink);
						}
					}

					val.addValue("physStatStr", status.WanPhysicalLink);
					val.addValue("physType", status.WanAccessType);


					// When ignored, the DSL state is reported as Information and cannot turn the
					// result to Error.
					if (ignoreDSLState == false)
					{
						if (status.DslLinkInfo.ToLower() != "up")
						{
							hasError = true;

							result.State = ResultState.Error;

							val.addValue("dslStat", ResultState.Error);

							standardOut.AppendLine("--ERROR: DSL Link ( " + status.DslLinkType + " ) Status: " + status.DslLinkInfo);
						}
						else
						{
							val.addValue("dslStat", ResultState.Ok);

							standardOut.AppendLine("--OK: DSL Link ( " + status.DslLinkType + " ) Status: " + status.DslLinkInfo);
						}
					}
					else
					{
						val.addValue("dslStat", ResultState.Information);
						standardOut.AppendLine("--INFO: DSL Link ( " + status.DslLinkType + " ) Status: " + status.DslLinkInfo);
					}

					val.addValue("dslStatStr", status.DslLinkInfo);
					val.addValue("dslType", status.DslLinkType);

					// Example: previous received total 1,000 and current total 1,500 gives (1,500
					// − 1,000) * 8 = 4,000 bits since the previous call. Sent is computed the same
					// way.
					if (lastBytesRec == 0 || lastBytesSent == 0)
					{
						// First call, or a counter reading of zero: only the baseline is stored
						// and no measurement values are set.
						lastBytesSent = status.BytesSent;
						lastBytesRec = status.BytesReceived;
					}
					else
					{
						double received = ((status.BytesReceived - lastBytesRec) * 8);
						received = Math.Round(received, 1);

						double sent = ((status.BytesSent - lastBytesSent) * 8);
						sent = Math.Round(sent, 1);

						result.MeasurementValues.setValue("Sent", sent);
						result.MeasurementValues.setValue("Received", received);

						// Moves the baseline forward, so the next call measures traffic since this
						// one.
						lastBytesRec = status.BytesReceived;
						lastBytesSent = status.BytesSent;
					}


					// Any status other than "connected", compared ignoring case, marks the
					// connection as Error.
					if (status.ConnectionStatus.ToLower() != "connected")
					{
						//DOWN
						result.State = ResultState.Error;

						hasError = true;

						val.addValue("connStat", ResultState.Error);

						standardOut.AppendLine("--ERROR: Connection Status is " + status.ConnectionStatus + " , Last error: " + status.LastError);
					}
					else
					{
						val.addValue("connStat", ResultState.Ok);

						standardOut.AppendLine("--OK: Connection Status is " + status.ConnectionStatus + " , Last error: " + status.LastError);
					}

					val.addValue("connStatStr", status.ConnectionStatus);
					val.addValue("connLErr", status.LastError);

					//Summary
					if (hasError == true)
						val.addValue("summaryState", ResultState.Error);
					else
						val.addValue("summaryState", ResultState.Ok);

					// All checks from this path are reported together under the single fritzInfo
					// entry.
					result.addValue("fritzInfo", val);
				}
				catch (Exception e)
				{
					// Catches failures while reading status, including exceptions rethrown by
					// getStatusInfoFromService and null status strings.
					log4.Error("FritzBox v2 devicescan", e);
					standardOut.AppendLine("--Could not receive FritzBox status information");
					result.State = ResultState.Error;
					result.addValue("procErr", new ResultValue(ResultState.Error));
				}
			}

			// Reached on success and on every error path, so the message is always written before
			// returning.
			result.Message = standardOut.ToString();

			return result;
		}

		/// <summary>
		/// Calls the router's SOAP services one section at a time, each inside its own try.
		/// Failures in connection, link and device-log reading set Error, while failures in VoIP,
		/// the additional checks and the individual WLAN services are only logged.
		/// </summary>
		public Result getFritzBoxStatus(string ip, string username, string password, string selectedVOIPClientsRAW, string selectedWlanRAW, string additionalChecksRAW,bool ignoreDSLState,bool alertOfflinePhones, bool ignoreLTEState, Result result)
		{
			StringBuilder standardOut = new StringBuilder();
			standardOut.AppendLine("FritzBox Health");
			standardOut.AppendLine("----------------------------------");

			result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percentage);
			// Selected VoIP numbers, SSIDs and additional check names. An empty list skips the
			// matching section, and additional checks are matched by exact, case-sensitive name.
			List<string> voips = OCCRemoteListParser.parseRemoteList(selectedVOIPClientsRAW);
			List<string> wlans = OCCRemoteListParser.parseRemoteList(selectedWlanRAW);
			List<string> additonalChecks = OCCRemoteListParser.parseRemoteList(additionalChecksRAW);

			try
			{
				//Accept the self-signed certificate of the given FritzBox only
				lock (trustedHosts)
				{
					// The ip is added on every call; the set ignores duplicates.
					trustedHosts.Add(ip);
					if (!certCallbackRegistered)
					{
						// Accepts a certificate when there are no policy errors, or when the
						// request's host is in trustedHosts. The flag stops a second handler being
						// stacked by +=.
						System.Net.ServicePointManager.ServerCertificateValidationCallback += (senders, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None || isTrustedHost(senders);
						certCallbackRegistered = true;
					}
				}

				// Port 49000 is tried first. If device info fails there, url is replaced by the
				// portless form, and every later client in this call uses that form.
				string url = "http://" + ip + ":49000";

				#region device info
				try
				{
					Deviceinfo deviceInfo = new Deviceinfo(url);
					// Each generated client gets its own credentials; every service client below
					// repeats this step.
					deviceInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

					string NewManufacturerName = null, NewManufacturerOUI = null, NewModelName = null, NewDescription = null, NewProductClass = null;
					string NewSerialNumber = null, NewSoftwareVersion = null, NewHardwareVersion = null, NewSpecVersion = null, NewProvisioningCode = null;

					uint uptime = 0;

					// GetInfo needs a twelfth ref argument, which is not read afterwards.
					string abc = string.Empty;

					try
					{
						// If the call on port 49000 throws, the catch repeats it without the port.
						// A second failure goes to the surrounding catch.
						deviceInfo.GetInfo(ref NewManufacturerName, ref NewManufacturerOUI, ref NewModelName, ref NewDescription, ref NewProductClass, ref NewSerialNumber, ref NewSoftwareVersion, ref NewHardwareVersion, ref NewSpecVersion, ref NewProvisioningCode, ref uptime, ref abc);
					}
					catch (Exception e) 
					{
                        // Reassigning url here also moves every later service call in this method
                        // to the portless address.
                        url = "http://" + ip;
						deviceInfo = new Deviceinfo(url);
                        deviceInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);
                        deviceInfo.GetInfo(ref NewManufacturerName, ref NewManufacturerOUI, ref NewModelName, ref NewDescription, ref NewProductClass, ref NewSerialNumber, ref NewSoftwareVersion, ref NewHardwareVersion, ref NewSpecVersion, ref NewProvisioningCode, ref uptime, ref abc);
                    }

					ResultValue modelVal = new ResultValue(ResultState.Information);
					standardOut.AppendLine("--Model: " + NewModelName);
					standardOut.AppendLine("--Software-Version: " + NewSoftwareVersion);
					standardOut.AppendLine("--Uptime: " + uptime.ToString() + " seconds");

					// Uptime in seconds is converted to days with one decimal. Example: 90,000 s
					// is 1.04 days, reported as 1.0.
					TimeSpan t = TimeSpan.FromSeconds(uptime);
					modelVal.addValue("up", Math.Round(t.TotalDays ,1));
					modelVal.addValue("model", NewModelName);
					modelVal.addValue("softVers", NewSoftwareVersion);

					result.addValue("modelInfo", modelVal);
				}
				catch (Exception e)
				{
					// A device-info failure sets Error, and that skips every later section behind
					// the Ok check, leaving only connErr and the message.
					log4.Debug("FritzBox connect error", e);
					result.State = ResultState.Error;
					result.addValue("connErr", new ResultValue(ResultState.Error));
					standardOut.AppendLine("--ERROR: Could not connect to the given FritzBox. Please make sure that UPnP is enabled!");
				}
				#endregion device info

				// Everything after this point runs only if device info succeeded and the caller's
				// state was Ok.
				if (result.State == ResultState.Ok)
				{

					#region cinnInfo
					// Skipped only when both the DSL and LTE states are ignored; in that case
					// dslStateIgnored is recorded as Information instead.
					if (ignoreDSLState == false || ignoreLTEState == false)
					{
						try
						{
							// The PPP connection service is tried first, with the IP connection
							// service as the fallback at the same url.
							Wanpppconn1 wanInfo = new Wanpppconn1(url);
							wanInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							string extIp = string.Empty;

							try
							{
								wanInfo.GetExternalIPAddress(ref extIp);
							}
							catch (Exception e)
							{
								try
								{
									log4.Debug("Retry with WanIPConn");
									Wanipconn1 wanInfo2 = new Wanipconn1(url);
									wanInfo2.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

									wanInfo2.GetExternalIPAddress(ref extIp);
								}
                                catch (Exception ex)
                                {
                                    log4.Debug("Retry with WanIPConn and new igd UPNP URL");
                                    Wanipconn1 wanInfo2 = new Wanipconn1(url);
                                    wanInfo2.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

                                    wanInfo2.GetExternalIPAddress(ref extIp);
                                }
                            }

							string connectionStatus = null;
                            string connectionInfo = string.Empty;
							uint uptime = 0;

							try
							{
								// If the PPP service fails to give status, the IP connection
								// service is asked instead and ignoreDSLState is forced to true.
								// That turns the later DSL check into Information only.
								wanInfo.GetStatusInfo(ref connectionStatus, ref connectionInfo, ref uptime);
							}
							catch (Exception e)
							{
								try
								{
									log4.Debug("Retry with WanIPConn");
									Wanipconn1 wanInfo2 = new Wanipconn1(url);
									wanInfo2.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);
									wanInfo2.GetStatusInfo(ref connectionStatus, ref connectionInfo, ref uptime);
									ignoreDSLState = true;
								}
								catch (Exception ex)
								{
									Wanipconn1 wanInfo2 = new Wanipconn1(url);
									wanInfo2.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);
									wanInfo2.GetStatusInfo(ref connectionStatus, ref connectionInfo, ref uptime);
									ignoreDSLState = true;
								}
							}

							// The connection entry is Error unless the status equals "connected",
							// ignoring case. It carries the raw status, the last error and the
							// external IP.
							ResultValue connVal = null;

							standardOut.AppendLine();
							//Connection State
							if (connectionStatus.ToLower() != "connected")
							{
								result.State = ResultState.Error;
								connVal = new ResultValue(ResultState.Error);
								standardOut.AppendLine("--ERROR: Connection Status is " + connectionStatus + " , Last error: " + connectionInfo);
							}
							else
							{
								connVal = new ResultValue(ResultState.Ok);
								standardOut.AppendLine("--OK: Connection Status is " + connectionStatus + " , Last error: " + connectionInfo);
							}

							connVal.addValue("connStatStr", connectionStatus);
							connVal.addValue("connLErr", connectionInfo);
							connVal.addValue("extIP", extIp);

							result.addValue("connInfo", connVal);
						}
						catch (Exception e)
						{
							// The inner exception is logged separately from the outer one. Either
							// way, the failure marks Error and adds noConInfo.
							if (e.InnerException != null)
							{
								log4.Debug("FritzBox conInfo inner error", e.InnerException);
							}

							log4.Debug("FritzBox conInfo error", e);
							result.State = ResultState.Error;
							result.addValue("noConInfo", new ResultValue(ResultState.Error));
							standardOut.AppendLine("--ERROR: No connection status available!");
						}
					}
					else
					{
						log4.Debug("DSL Connection state is ignored (Sensor Settings)");
						result.addValue("dslStateIgnored", new ResultValue(ResultState.Information));
					}

                    #endregion cinnInfo
                    log4.Debug("ignoreDSL: " + ignoreDSLState.ToString());
                    log4.Debug("ignoreLTE: " + ignoreLTEState.ToString());

					// Uses the same condition as the connection block, so both are skipped
					// together.
					if (ignoreDSLState == false || ignoreLTEState == false)
					{
						#region statusInfo
						try
						{
							Wancommonifconfig1 statusInfo = new Wancommonifconfig1(url);
							statusInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							#region RX/TX
							// Same baseline scheme as in getFritzHealth, but the totals are read
							// straight into the fields. A zero on either side restarts the
							// baseline.
							if (lastBytesRec == 0 || lastBytesSent == 0)
							{
								statusInfo.GetTotalBytesReceived(ref lastBytesRec);
								statusInfo.GetTotalBytesSent(ref lastBytesSent);
							}
							else
							{
								ulong newBRec = 0;
								ulong newBSent = 0;
								statusInfo.GetTotalBytesReceived(ref newBRec);
								statusInfo.GetTotalBytesSent(ref newBSent);

								// Same arithmetic as in getFritzHealth: the difference since the
								// last call times eight, e.g. 500 bytes gives 4,000.
								double received = ((newBRec - lastBytesRec) * 8);
								received = Math.Round(received, 1);

								double sent = ((newBSent - lastBytesSent) * 8);
								sent = Math.Round(sent, 1);

								result.MeasurementValues.setValue("Sent", sent);
								result.MeasurementValues.setValue("Received", received);

								lastBytesRec = newBRec;
								lastBytesSent = newBSent;
							}
							#endregion RX/TX

							string physLinkStat = null;

							try
							{
								string wanAccess = string.Empty;
								uint downStream = 0;
								uint upStream = 0;

								// Reads the access type, both rates and the physical link status;
								// the two rates are not used afterwards.
								statusInfo.GetCommonLinkProperties(ref wanAccess, ref downStream, ref upStream, ref physLinkStat);

								//DSL Status
								Wandsllinkconfig1 dslInfo = new Wandsllinkconfig1(url);
								dslInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

								string linkType = null;
								string dslStat = string.Empty;

								dslInfo.GetDSLLinkInfo(ref linkType, ref dslStat);

								bool hasError = false;

								ResultValue stateValue = new ResultValue(ResultState.Information);

								// A physical-link verdict is given only when an access type was
								// returned. The raw strings are still recorded.
								if (!String.IsNullOrEmpty(wanAccess))
								{
									if (physLinkStat.ToLower() != "up")
									{
										result.State = ResultState.Error;

										stateValue.addValue("physStat", ResultState.Error);

										standardOut.AppendLine("--ERROR: Physical Link ( " + wanAccess + " ) Status: " + physLinkStat);
										hasError = true;
									}
									else
									{
										stateValue.addValue("physStat", ResultState.Ok);
										standardOut.AppendLine("--OK: Physical Link ( " + wanAccess + " ) Status: " + physLinkStat);
									}
								}

								stateValue.addValue("physStatStr", physLinkStat);
								stateValue.addValue("physType", wanAccess);

								// ignoreDSLState may have been forced to true in the connection
								// step above.
								if (ignoreDSLState == false)
								{
									if (dslStat.ToLower() != "up")
									{
										result.State = ResultState.Error;
										stateValue.addValue("dslStat", ResultState.Error);
										standardOut.AppendLine("--ERROR: DSL Link ( " + linkType + " ) Status: " + dslStat);
										hasError = true;
									}
									else
									{
										stateValue.addValue("dslStat", ResultState.Ok);
										standardOut.AppendLine("--OK: DSL Link ( " + linkType + " ) Status: " + dslStat);
									}
								}
								else
								{
									stateValue.addValue("dslStat", ResultState.Information);
									standardOut.AppendLine("--INFO: DSL Link ( " + linkType + " ) Status: " + dslStat);
								}

								stateValue.addValue("dslStatStr", dslStat);
								stateValue.addValue("dslType", linkType);

								// summaryState is Error if either the physical-link or the DSL
								// check set hasError.
								if (hasError == true)
								{
									stateValue.addValue("summaryState", ResultState.Error);
								}
								else
								{
									stateValue.addValue("summaryState", ResultState.Ok);
								}

								result.addValue("linkInfo", stateValue);
							}
							catch (Exception e)
							{
								// With DSL judged, any failure reading link or DSL info is
								// rethrown to the outer catch, which records Error. With DSL
								// ignored, missing link info is only Information.
								if (ignoreDSLState == false)
								{
									log4.Debug("DSL not ignored, throwing ahead");
									throw e;
								}
								log4.Debug("FritzBox phys state not available", e);
								result.addValue("noLinkInfo", new ResultValue(ResultState.Information));
								standardOut.AppendLine("--Information: No physical/dsl status available!");
							}
						}
						catch (Exception e)
						{
							log4.Debug("FritzBox phys state error", e);
							result.State = ResultState.Error;
							result.addValue("noLinkInfo", new ResultValue(ResultState.Error));
							standardOut.AppendLine("--ERROR: No physical/dsl status available!");
						}
						#endregion statusInfo
					}

					// The VoIP section runs only when the caller selected at least one number.
					if (voips.Count > 0)
					{
						#region voip check
						// Maps the outgoing number, or the phone name when the number is blank, to
						// the client's data, so a selection can match either.
						Dictionary<string, VOIPData> trr069voip = new Dictionary<string, VOIPData>();

						try
						{
							Voip voipInfo = new Voip(url);
							voipInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							ushort clc = 0;
							// Clients are then fetched by index from 0 to the reported count minus
							// one.
							voipInfo.GetNumberOfClients(ref clc);

							for (int i = 0; i < clc; i++)
							{
								string clUsername = string.Empty;
								string clReg = string.Empty;
								string clPhone = string.Empty;
								string clNumber = string.Empty;
								string clInComNumber = string.Empty;
								voipInfo.GetClient((ushort)i, ref clUsername, ref clReg, ref clPhone, ref clNumber);

								// Clients with a number that is already present are skipped, so
								// the first one wins.
								if (!trr069voip.ContainsKey(clNumber))
								{

									VOIPData newVoip = new VOIPData();
									newVoip.OutgoingNumber = clNumber;
									newVoip.PhoneName = clPhone;
									newVoip.Registrar = clReg;
									newVoip.Username = clUsername;

									if (!String.IsNullOrEmpty(clNumber.Trim()))
                                    {
										trr069voip.Add(clNumber, newVoip);
									}
									else
                                    {
										trr069voip.Add(clPhone, newVoip);
									}
								}

								standardOut.AppendLine("--Client: " + clUsername + " , clReg: " + clReg + " ,clPhone: " + clPhone + ", clNumber: " + clNumber + " ,clInComNumber: " + clInComNumber);
							}

							List<ResultValue> voipOVVals = new List<ResultValue>();

							int succCnt = 0;

							// Each selected entry is looked up in the map; a missing one becomes
							// an Error entry with notFound and marks the result Error.
							foreach (string voip in voips)
							{
								ResultValue voipVal = null;

								if (!trr069voip.ContainsKey(voip))
								{
									voipVal = new ResultValue(ResultState.Error);
									voipVal.addValue("notFound", 1);

									result.State = ResultState.Error;

									standardOut.AppendLine("---ERROR: VOIP Client " + voip + " could not be found!");
								}
								else
								{
									VOIPData voipDat = trr069voip[voip];
									succCnt++;

									voipVal = new ResultValue(ResultState.Ok);
									standardOut.AppendLine("---OK: VOIP Client " + voip + " registered with phone " + voipDat.PhoneName);
								}

								voipVal.addValue("number", voip);
								voipOVVals.Add(voipVal);

								standardOut.AppendLine();
							}

							if (voipOVVals.Count > 0)
							{
								ResultValue voipOVVal = null;

								// Example: two entries selected and one found gives succCnt 1, not
								// 2, so the overview entry is Error.
								if(succCnt != voipOVVals.Count)
                                {
									result.State = ResultState.Error;
									voipOVVal = new ResultValue(ResultState.Error);
                                }
								else
                                {
									voipOVVal = new ResultValue(ResultState.Ok);
                                }

								voipOVVal.addValue("succCnt", succCnt);

								// Every per-entry value is added to the overview under the same
								// "items" name.
								voipOVVals.ForEach(item => voipOVVal.addValue("items", item));

								result.addValue("voipInfo", voipOVVal);
							}
                        }
                        catch (Exception e)
                        {
							// A VoIP failure is only logged. Client lines already appended to the
							// message stay, and the state is left unchanged.
							log4.Debug("FritzBox voip state error", e);
						}
						#endregion voip check
					}

					// Runs only when the caller listed this additional check by its exact name.
					if (additonalChecks.Contains("MyFritz"))
					{
						standardOut.AppendLine();
						standardOut.AppendLine("MyFritz Overview");
						standardOut.AppendLine("---------------------------------");

						try
						{
							Myfritz myFritz = new Myfritz(url);
							myFritz.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							bool enabled = false;

							bool isReg = false;

							string registerState = null;

							string name = string.Empty;

							// Returns the enabled flag, the registration flag, the name and a
							// register state; the register state is not used afterwards.
							myFritz.GetInfo(ref enabled, ref isReg, ref name, ref registerState);

							ResultValue myFritzVal = null;

							bool hasError = false;

							// Being disabled and being unregistered each mark Error separately.
							// summaryState records whether either one happened.
							if (enabled == false)
							{
								myFritzVal = new ResultValue(ResultState.Error);

								result.State = ResultState.Error;
								standardOut.AppendLine("---ERROR: Not enabled");
								hasError = true;
							}
							else
							{
								myFritzVal = new ResultValue(ResultState.Ok);
								myFritzVal.addValue("enabled", 1);
								standardOut.AppendLine("---OK: Enabled");
							}

							if (isReg == false)
							{
								result.State = ResultState.Error;
								standardOut.AppendLine("---ERROR: Device not registered");
								hasError = true;
								myFritzVal.addValue("devRegState", ResultState.Error);
							}
							else
							{
								myFritzVal.addValue("registered", 1);
								standardOut.AppendLine("---OK: Device registered");
								myFritzVal.addValue("devRegState", ResultState.Ok);
							}

							// An empty name is reported as "N/A".
							if (String.IsNullOrEmpty(name))
							{
								name = "N/A";
							}

							if (hasError == true)
							{
								myFritzVal.addValue("summaryState", ResultState.Error);
							}
							else
							{
								myFritzVal.addValue("summaryState", ResultState.Ok);
							}

							standardOut.AppendLine("---Name: " + name);
							myFritzVal.addValue("name", name);

							result.addValue("myFritz", myFritzVal);
						}
						catch (Exception e)
						{
							log4.Debug("FritzBox myfritz state error", e);
						}
					}

					if (additonalChecks.Contains("DynDns"))
					{
						standardOut.AppendLine();
						standardOut.AppendLine("DynDns Overview");
						standardOut.AppendLine("-----------------------------------");

						try
						{
							Remote dyndns = new Remote(url);
							dyndns.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							bool usDdns = false;

							string domain = string.Empty;

							string userName = null;
							string mode = null;

							string updatedIPv6 = null;
							string updatedIPv4 = null;

							string state = null;
							string statusIPv6 = null;
							string statusIPv4 = null;

							string text = null;

							// Only the enabled flag, the domain and the IPv4 status are used from
							// the ten values returned.
							dyndns.GetDDNSInfo(ref usDdns, ref domain, ref updatedIPv4, ref updatedIPv6, ref statusIPv4, ref state, ref userName, ref mode, ref statusIPv6, ref text);

							ResultValue dynDns = null;

							bool hasError = false;

							if (usDdns == false)
							{
								dynDns = new ResultValue(ResultState.Error);

								result.State = ResultState.Error;
								standardOut.AppendLine("---Error: Not enabled");
								hasError = true;
							}
							else
							{
								dynDns = new ResultValue(ResultState.Ok);
								dynDns.addValue("enabled", 1);
								standardOut.AppendLine("---OK: Enabled");
							}

							// Exact, case-sensitive comparison with "complete"; null or any other
							// text counts as Error.
							if (statusIPv4 != "complete")
							{
								dynDns.addValue("ipV4State", ResultState.Error);
								result.State = ResultState.Error;
								standardOut.AppendLine("---Error: IPV4 state is " + statusIPv4);
								hasError = true;
							}
							else
							{
								dynDns.addValue("ipV4State", ResultState.Ok);
								standardOut.AppendLine("---OK: IPV4 state is " + statusIPv4);
							}

							standardOut.AppendLine("---Name: " + domain);
							dynDns.addValue("name", domain);
							dynDns.addValue("ipV4StateStr", statusIPv4);

							if (hasError == true)
							{
								dynDns.addValue("summaryState", ResultState.Error);
							}
							else
							{
								dynDns.addValue("summaryState", ResultState.Ok);
							}

							result.addValue("dynDns", dynDns);
						}
						catch (Exception e)
						{
							log4.Debug("FritzBox dyndns state error", e);
						}
					}

					if (additonalChecks.Contains("Update"))
					{
						standardOut.AppendLine();
						standardOut.AppendLine("Update Information");
						standardOut.AppendLine("----------------------------------");

						try
						{
							Userif update = new Userif(url);
							update.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							bool upgradeAv = false;

							bool hasBeenChecked = false;

							bool isUpgInProgress = false;

							DateTime lastBeginTime = new DateTime();

							string oldversion = null;

							string version = null;

							string updateState = null;

							string string1 = null;

							string upgradePolicy = null;

							update.GetInfo(ref upgradeAv, ref hasBeenChecked, ref isUpgInProgress, ref lastBeginTime, ref oldversion, ref version, ref string1, ref updateState, ref upgradePolicy);

							ResultValue updInfo = new ResultValue(ResultState.Information);

							bool hasError = false;

							// An available upgrade is treated as an Error condition.
							if (upgradeAv == true)
							{
								result.State = ResultState.Error;
								updInfo.addValue("upgrState", ResultState.Error);
								standardOut.AppendLine("---ERROR: Upgrade is available");
								hasError = true;
							}
							else
							{
								standardOut.AppendLine("---OK: No upgrade available");
								updInfo.addValue("upgrState", ResultState.Ok);
								updInfo.addValue("noUpgr", 1);
							}

							log4.Debug("UpdateState: " + updateState);

							// Any update state other than these two strings, including null,
							// counts as Error and is reported as an available update.
							if (updateState != "NoUpdate" && updateState != "Stopped")
							{
								result.State = ResultState.Error;
								updInfo.addValue("updState", ResultState.Error);
								standardOut.AppendLine("---ERROR: Update is available");
								hasError = true;
							}
							else
							{
								standardOut.AppendLine("---OK: No update available");
								updInfo.addValue("updState", ResultState.Ok);
								updInfo.addValue("noUpd", 1);
							}

							// The version line and value are added only when a version was
							// returned.
							if (!String.IsNullOrEmpty(oldversion))
							{
								standardOut.AppendLine("---Version: " + oldversion);
								updInfo.addValue("vers", oldversion);
							}

							if (hasError == true)
							{
								updInfo.addValue("summaryState", ResultState.Error);
							}
							else
							{
								updInfo.addValue("summaryState", ResultState.Ok);
							}

							result.addValue("updInfo", updInfo);
						}
						catch (Exception e)
						{
							log4.Debug("FritzBox update error", e);
						}
					}

					if (wlans.Count > 0)
					{
						#region wlanInfo
						// SSID mapped to data from the two WLAN configuration services. A selected
						// SSID counts only if one of them reported it.
						Dictionary<string, WLANData> wlanChans = new Dictionary<string, WLANData>();

						standardOut.AppendLine();
						standardOut.AppendLine("WLAN Overview");
						standardOut.AppendLine("----------------------------");

						try
						{
							Wlanconfig1 wlan1 = new Wlanconfig1(url);

							wlan1.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							Boolean enabled = false;
							string status, ssid, name2;
							byte wirelesStandard = 0;
							Boolean wmmSupported = false;
							byte wepAuthAlgorithms = 0, secAuthRAList = 0;
							byte wpaSupported = 0, wpaEncSupported = 0;
							status = ssid = name2 = null;

							// All unused outputs share name2; only enabled, status and ssid are
							// kept.
							wlan1.GetInfo(ref enabled,
									ref status,
									ref name2,
									ref wirelesStandard,
									ref ssid,
									ref name2,
									ref wmmSupported,
									ref name2,
									ref name2,
									ref name2,
									ref name2,
									ref wepAuthAlgorithms,
									ref secAuthRAList,
									ref name2,
									ref wpaSupported,
									ref wpaEncSupported,
									ref name2);

							WLANData data = new WLANData();
							data.Enabled = enabled;
							data.Status = status;
							data.Ssid = ssid;

							wlanChans.Add(ssid, data);
						}
						catch (Exception e)
						{
							// A failure of one WLAN service is only logged and the other is still
							// read. SSIDs from the failed service then show up below as not found.
							log4.Debug("FritzBox wlan1 error", e);
						}

						try
						{
							Wlanconfig2 wlan2 = new Wlanconfig2(url);

							wlan2.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

							Boolean enabled = false;
							string status, ssid, name2;
							byte wirelesStandard = 0;
							Boolean wmmSupported = false;
							byte wepAuthAlgorithms = 0, secAuthRAList = 0;
							byte wpaSupported = 0, wpaEncSupported = 0;
							status = ssid = name2 = null;

							wlan2.GetInfo(ref enabled,
									ref status,
									ref name2,
									ref wirelesStandard,
									ref ssid,
									ref name2,
									ref wmmSupported,
									ref name2,
									ref name2,
									ref name2,
									ref name2,
									ref wepAuthAlgorithms,
									ref secAuthRAList,
									ref name2,
									ref wpaSupported,
									ref wpaEncSupported,
									ref name2);

							WLANData data = new WLANData();
							data.Enabled = enabled;
							data.Status = status;
							data.Ssid = ssid;

							// If the second service reports an SSID the first one already added,
							// Add throws. The catch logs it and the first service's data stays.
							wlanChans.Add(ssid, data);
						}
						catch (Exception e)
						{
							log4.Debug("FritzBox wlan2 error", e);
						}

						List<ResultValue> wlanOVVals = new List<ResultValue>();

						int succCnt = 0;

						foreach (string wlan in wlans)
						{
							ResultValue wlanVal = null;
							bool isError = false;

							// Not-found entries carry notFound, the succCnt value at that moment,
							// and enableState Error.
							if (!wlanChans.ContainsKey(wlan))
							{
								wlanVal = new ResultValue(ResultState.Error);
								wlanVal.addValue("notFound", 1);
								wlanVal.addValue("succCnt", succCnt);

								result.State = ResultState.Error;

								wlanVal.addValue("enableState", ResultState.Error);
								standardOut.AppendLine("---ERROR: WLAN " + wlan + " could not be found!");
								isError = true;
							}
							else
							{
								WLANData data = wlanChans[wlan];

								// A status other than "up" (ignoring case) and a disabled access
								// point are checked separately, and either one marks the entry and
								// the result as Error.
								if (data.Status.ToLower() != "up")
								{
									wlanVal = new ResultValue(ResultState.Error);
									result.State = ResultState.Error;

									standardOut.AppendLine("---ERROR: WLAN " + wlan + " state " + data.Status);
									isError = true;
								}
								else
								{
									wlanVal = new ResultValue(ResultState.Ok);
									standardOut.AppendLine("---OK: WLAN " + wlan + " state " + data.Status);
								}

								if (data.Enabled == false)
								{
									wlanVal.addValue("enableState", ResultState.Error);
									result.State = ResultState.Error;

									standardOut.AppendLine("------ERROR: AP is not enabled!");
									isError = true;
								}
								else
								{
									wlanVal.addValue("enableState", ResultState.Ok);
									standardOut.AppendLine("------OK: AP is enabled!");
									wlanVal.addValue("isEnabled",1);
								}

								// Only entries that passed both checks count as successes.
								if (!isError)
                                {
									++succCnt;
                                }

								wlanVal.addValue("wlanState", data.Status);
							}

							wlanVal.addValue("ssid", wlan);
							wlanOVVals.Add(wlanVal);
							standardOut.AppendLine();
						}

						if (wlanOVVals.Count > 0)
						{
							ResultValue wlanOVVal = null;

							// Example: two SSIDs selected, one up and enabled and one missing,
							// gives 1 of 2, so the overview is Error.
							if(succCnt != wlanOVVals.Count)
                            {
								result.State = ResultState.Error;
								wlanOVVal = new ResultValue(ResultState.Error);
							}
							else
                            {
								wlanOVVal = new ResultValue(ResultState.Ok);
                            }

							wlanOVVal.addValue("succCnt", succCnt);
							wlanOVVals.ForEach(item => wlanOVVal.addValue("items", item));

							result.addValue("wlanInfo", wlanOVVal);
						}

						#endregion wlanInfo
					}
					// The device log is read whenever the Ok check passed, whatever the earlier
					// sections did. A failure here sets Error with unknownErr.
					try
                    {
						Deviceinfo deviceInfo = new Deviceinfo(url);
						deviceInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

						string log = string.Empty;
						// The log text is fetched once and parsed twice: for recent entries and,
						// on request, for offline phones.
						deviceInfo.GetDeviceLog(ref log);

						if (!string.IsNullOrEmpty(log))
                        {
							standardOut.AppendLine();
							standardOut.AppendLine("Device Log (Last 3 entries)");
							standardOut.AppendLine("--------------------------------------------------");
							using (StringReader reader = new StringReader(log))
                            {
								string line = string.Empty;
								int lineCount = 0;
								// Only the first three lines are reported, and each one is added
								// as its own devLog entry.
								while((line = reader.ReadLine()) != null && lineCount < 3)
                                {
									ResultValue logVal = new ResultValue(ResultState.Information);

									// Example: the line "A B C D" gives datetime "A B " and msg "C
									// D ". Both are trimmed in the result but not in the message
									// text.
									string[] splitter = line.Split(new[] { " " }, StringSplitOptions.None);

									string datetime = string.Empty;
									string msg = string.Empty;
									int cnt = 0;
									foreach (string s in splitter)
                                    {
										if (cnt == 0 || cnt == 1)
                                        {
											//Date und time are concatenated
											datetime += s + " ";
                                        }
										else
                                        {
											msg += s + " ";
                                        }
										++cnt;
                                    }
									++lineCount;

									standardOut.AppendLine("--Date: " + datetime + ", Msg: " + msg);

									logVal.addValue("date", datetime.Trim());
									logVal.addValue("msg", msg.Trim());

									result.addValue("devLog", logVal);
								}
                            }

							// The offline-phone scan runs only when the caller asks for it.
							if (alertOfflinePhones)
							{
								standardOut.AppendLine();
								standardOut.AppendLine("Offline Phone Log (last 24 hours)");
								standardOut.AppendLine("--------------------------------------------------");
								List<ResultValue> offVal = new List<ResultValue>();

								using (StringReader reader = new StringReader(log))
                                {
									string line = string.Empty;
									bool inRange = true;
									// Reads lines until the log ends or until a line is found
									// whose date is too old.
									while((line = reader.ReadLine()) != null && inRange)
                                    {
										ResultValue logVal = new ResultValue(ResultState.Information);

										string[] splitter = line.Split(new[] { " " }, StringSplitOptions.None);

										string date = string.Empty;

										string time = string.Empty;

										string error = string.Empty;

										int cnt = 0;
										bool errFound = false;

										foreach (string s in splitter)
                                        {
											if (cnt == 0)
                                            {
												// If TryParse fails, parsedDate stays at the default
												// DateTime, which is far older than three days, so
												// an unparsable first token ends the scan.
												DateTime parsedDate = new DateTime();
												DateTime.TryParse(s, out parsedDate);

												// The age in days is rounded to one decimal before
												// comparing, so an age that rounds to 3.0 still
												// counts as in range.
												if(Math.Round((DateTime.Now - parsedDate.ToLocalTime()).TotalDays,1) > 3)
                                                {
													inRange = false;
													break;
                                                }

												logVal.addValue("date", parsedDate.ToShortDateString());
											}
											else if (cnt == 1)
                                            {
												time = s;
												logVal.addValue("time", time);
											}
											else if (line.Contains("war nicht erfolgreich") || line.Contains("failed"))
                                            {
												//German version missing anonymous
												if(line.Contains("Internettelefonie mit anonymous über anonymous"))
                                                {
													break;
                                                }

												// IndexOf finds the first occurrence of the current
												// token anywhere in the line, and the message runs
												// from there to the end.
												error = line.Substring(line.IndexOf(s));
												logVal.addValue("msg", error);

												errFound = true;
												break;
										}
											++cnt;
                                        }

										if (errFound)
                                        {
											// Kept only when the captured text is about
											// registering an internet number and also contains a
											// failure phrase.
											if(error.Contains("Anmeldung der Internetrufnummer") || error.Contains("Registration of internet telephone number"))
                                            {
												if(error.Contains("failed") || error.Contains("war nicht erfolgreich"))
                                                {
													standardOut.AppendLine("--Date: " + date + ", Time: " + time + ", Msg: " + error);
													offVal.Add(logVal);
												}
                                            }
                                        }
                                    }
                                }

								// Any matched entry marks the result as Error.
								if(offVal.Count > 0)
                                {
									result.State = ResultState.Error;
									ResultValue alertOOVal = new ResultValue(ResultState.Error);

									int cnt = 0;
									// At most 15 entries go into phoneOff. When there are more,
									// tooManyOffline carries the total; for example, 20 matches
									// give 15 items and amount 20.
									foreach(ResultValue val in offVal)
                                    {
										//To large xml error when there are way too many entries!
										if(cnt < 15)
                                        {
											alertOOVal.addValue("items", val);
                                        }
										++cnt;
                                    }

									result.addValue("phoneOff", alertOOVal);

									if (offVal.Count > 15)
                                    {
										ResultValue tooMany = new ResultValue(ResultState.Information);
										tooMany.addValue("amount", offVal.Count);

										result.addValue("tooManyOffline", tooMany);
                                    }
                                }
								else
                                {
									log4.Debug("no phone offline");
									// No matching entry: an Ok noPhoneOff entry is recorded.
									result.addValue("noPhoneOff", new ResultValue(ResultState.Ok));
								}
							}
						}
					}
					catch(Exception e)
                    {
						log4.Debug("dev info err ", e);
						result.State = ResultState.Error;
						result.addValue("unknownErr", new ResultValue(ResultState.Error));
					}
				}
			}
			catch (Exception e)
			{
				// Catches everything outside the inner try blocks, including the certificate setup
				// and failures rethrown from the link section.
				log4.Debug("FritzBox unknown error", e);
				result.State = ResultState.Error;
				result.addValue("unknownErr", new ResultValue(ResultState.Error));
				standardOut.AppendLine("--ERROR: An unknown error occured during the execution of our FritzBox health check!");
			}

			result.Message = standardOut.ToString();

			return result;
		}

		/// <summary>
		/// Returns each phone client's number mapped to its username. Port 49000 is tried first,
		/// then the address without a port. Any later failure is logged, and whatever was collected
		/// so far is returned, possibly an empty map.
		/// </summary>
		public Dictionary<string, string> getVOIPClients(string ip, string username, string password)
		{
			Dictionary<string, string> voipList = new Dictionary<string, string>();

			string url = "http://" + ip + ":49000";

			try
			{
				Voip voipInfo = new Voip(url);
				voipInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

				ushort clc = 0;

				try
				{
					voipInfo.GetNumberOfClients(ref clc);
				}
				catch(Exception e)
                {
					// Clients whose count was read through the fallback are fetched through the
					// same portless client below.
					url = "http://" + ip;
					voipInfo = new Voip(url);
					voipInfo.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);
					voipInfo.GetNumberOfClients(ref clc);
                }

				for (int i = 0; i < clc; i++)
				{
					string clUsername = string.Empty;
					string clReg = string.Empty;
					string clPhone = string.Empty;
					string clNumber = string.Empty;
					voipInfo.GetClient((ushort)i, ref clUsername, ref clReg, ref clPhone, ref clNumber);

					// A duplicate number keeps the first username. Blank numbers are not replaced
					// by the phone name here, so all clients with a blank number share one entry.
					if (!voipList.ContainsKey(clNumber))
					{
						voipList.Add(clNumber, clUsername);
					}
				}
			}
			catch (Exception e)
			{
				log4.Debug("FritzBox voip state error,getRemoteData", e);
			}

			return voipList;
		}

		/// <summary>
		/// Returns each SSID mapped to its status from the two WLAN configuration services, each
		/// one read in its own try. A failure in either service is only logged.
		/// </summary>
		public Dictionary<string, string> getWLANs(string ip, string username, string password)
		{
			Dictionary<string, string> wlanList = new Dictionary<string, string>();

			string url = "http://" + ip + ":49000";

			try
			{
				Wlanconfig1 wlan1 = new Wlanconfig1(url);

				wlan1.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

				Boolean enabled = false;
				string status, ssid, name2;
				byte wirelesStandard = 0;
				Boolean wmmSupported = false;
				byte wepAuthAlgorithms = 0, secAuthRAList = 0;
				byte wpaSupported = 0, wpaEncSupported = 0;
				name2 = null;
				// status and ssid start empty here rather than null.
				status = ssid = string.Empty;

                try
                {
					wlan1.GetInfo(ref enabled,
                                        ref status,
                                        ref name2,
                                        ref wirelesStandard,
                                        ref ssid,
                                        ref name2,
                                        ref wmmSupported,
                                        ref name2,
                                        ref name2,
                                        ref name2,
                                        ref name2,
                                        ref wepAuthAlgorithms,
                                        ref secAuthRAList,
                                        ref name2,
                                        ref wpaSupported,
                                        ref wpaEncSupported,
                                        ref name2);
                }
                catch (Exception e)
                {
					// url is declared outside the try, so the second WLAN service below also uses
					// this portless address after a fallback.
					url = "http://" + ip;
					wlan1 = new Wlanconfig1(url);

					wlan1.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);
					wlan1.GetInfo(ref enabled, ref status, ref name2, ref wirelesStandard, ref ssid, ref name2, ref wmmSupported, ref name2, ref name2, ref name2, ref name2, ref wepAuthAlgorithms, ref secAuthRAList, ref name2, ref wpaSupported, ref wpaEncSupported, ref name2);
				}

				wlanList.Add(ssid, status);
			}
			catch (Exception e)
			{
				log4.Debug("FritzBox wlan1 error remoteData", e);
			}

			try
			{
				Wlanconfig2 wlan2 = new Wlanconfig2(url);

				wlan2.SoapHttpClientProtocol.Credentials = new NetworkCredential(username, password);

				Boolean enabled = false;
				string status, ssid, name2;
				byte wirelesStandard = 0;
				Boolean wmmSupported = false;
				byte wepAuthAlgorithms = 0, secAuthRAList = 0;
				byte wpaSupported = 0, wpaEncSupported = 0;
				status = ssid = name2 = null;

				wlan2.GetInfo(ref enabled,
							ref status,
							ref name2,
							ref wirelesStandard,
							ref ssid,
							ref name2,
							ref wmmSupported,
							ref name2,
							ref name2,
							ref name2,
							ref name2,
							ref wepAuthAlgorithms,
							ref secAuthRAList,
							ref name2,
							ref wpaSupported,
							ref wpaEncSupported,
							ref name2);

				// An SSID the first service already added makes Add throw; the second service's
				// entry is then dropped and only logged.
				wlanList.Add(ssid, status);
			}
			catch (Exception e)
			{
				log4.Debug("FritzBox wlan2 error remoteData", e);
			}

			return wlanList;
		}
		#endregion service methods

		/// <summary>
		/// Only senders that are an HttpWebRequest with a RequestUri are considered. Their host is
		/// checked against the set under the same lock used for adding.
		/// </summary>
		private static bool isTrustedHost(object sender)
		{
			HttpWebRequest request = sender as HttpWebRequest;
			if (request == null || request.RequestUri == null)
			{
				return false;
			}

			lock (trustedHosts)
			{
				return trustedHosts.Contains(request.RequestUri.Host);
			}
		}

		/// <summary>
		/// Callback for each device the UPnP search reports; it may run on the control point's
		/// threads, which is why the list is locked.
		/// </summary>
		private void OnAddSink(UPnPSmartControlPoint sender, UPnPDevice d)
		{
			try
			{

				UPnPDevice possibleRemove = null;
				//Each connection has a temp location, however, only available connections have fritz box addition to the url
				int tempLocationCount = 0;

				lock (devices)
				{
					log4.Debug("BaseURL:  " + d.BaseURL?.ToString());
					// Only gateway-type devices are considered; all other devices are ignored.
					if (d.DeviceURN.Contains("InternetGatewayDevice"))
					{
						// A plain substring match of ip against the BaseURL text.
						if (d.BaseURL.ToString().Contains(ip))
						{
							devices.Add(d);
							log4.Debug("IP: " + ip + ",BaseURL: " + d.BaseURL.ToString());
						}
						else
						{
							possibleRemove = d;
							++tempLocationCount;
						}
					}

					// tempLocationCount is local, so it is 0 or 1 in every call. A gateway that
					// does not match is added whenever devices is still empty at that moment, and
					// a matching one found later is added alongside it.
					if(devices.Count == 0 && tempLocationCount == 1)
                    {
						if(possibleRemove != null)
                        {
							devices.Add(possibleRemove);
                        }
                    }
				}
			}
			catch (Exception e)
			{
				// Errors are logged and swallowed so that the search keeps running.
				log4.Error("FritzHealth V2, detect upnp error", e);
			}
		}
		/// <summary>
		/// Runs on its own thread to end the five-second discovery window without blocking the
		/// callbacks.
		/// </summary>
		private void waitForSearch()
		{
			Thread.Sleep(5000);
			oSignalEvent.Set();
		}

		/// <summary>
		/// Picks the actions to run by substrings of the service URN and copies their out values
		/// into fritzStatus, which it returns. Errors in the common interface block are swallowed,
		/// while the DSL and IP connection blocks rethrow to the caller.
		/// </summary>
		private FritzStatus getStatusInfoFromService(UPnPService svc, FritzStatus fritzStatus)
		{
			try
			{
				if (svc.ServiceURN.Contains("WANCommonInterfaceConfig:1"))
				{
					log4.Debug("svc: " + svc.ServiceURN);
					// Any exception in this block, including those rethrown below, is swallowed by
					// its catch, so counters and link fields stay at their defaults instead of
					// failing the check.
					try
					{
						UPnPAction act1 = null;

						// If several actions have this name, the last one found is used.
						foreach(UPnPAction a in svc.GetActions())
                        {
							if(a.Name == "GetAddonInfos")
                            {
								act1 = a;
                            }
                        }
						if (act1 == null)
                        {
							log4.Debug("Action is null");
                        }
						log4.Debug("Action(1): " + act1.Name);
						log4.Debug("Args cnt: " + act1.Arguments.Count);

						try
						{
							// InvokeSync fills in the values of the out arguments in the
							// ArgumentList that is passed in, and the loop below reads them from
							// there.
							svc.InvokeSync(act1.Name, act1.ArgumentList);
						}
						catch (Exception e)
						{
							log4.Debug("Exception caught step 1", e);
							throw e;
						}
						
						foreach (UPnPArgument argument in act1.ArgumentList)
						{
							if (argument.Direction == "out")
							{
								if (argument.Name == "NewTotalBytesReceived")
								{
									// The out value is unboxed as uint before being stored.
									fritzStatus.BytesReceived = (uint)argument.DataValue;
								}

								if (argument.Name == "NewTotalBytesSent")
								{
									fritzStatus.BytesSent = (uint)argument.DataValue;
								}
							}
						}

						UPnPAction act2 = svc.GetAction("GetCommonLinkProperties");
						try
						{
							svc.InvokeSync(act2.Name, act2.ArgumentList);
						}
						catch (Exception e)
						{
							log4.Debug("Exception caught step 2", e);
							throw e;
						}
						log4.Debug("Action(2): " + act2.Name);
						log4.Debug("Args cnt: " + act2.Arguments.Count);

						foreach (UPnPArgument argument in act2.ArgumentList)
						{
							if (argument.Direction == "out")
							{
								if (argument.Name == "NewWANAccessType")
								{
									fritzStatus.WanAccessType = argument.DataValue.ToString();
								}

								if (argument.Name == "NewPhysicalLinkStatus")
								{
									log4.Debug("NewPhysicalLink:  " + argument.DataValue.ToString());
									fritzStatus.WanPhysicalLink = argument.DataValue.ToString();
								}
							}
						}
					}
					catch (Exception e) { }
				}

				// Supplies the DSL link type and status used by getFritzHealth's DSL check.
				if (svc.ServiceURN.Contains("WANDSLLinkConfig:1"))
				{
					UPnPAction act3 = svc.GetAction("GetDSLLinkInfo");
					try
					{
						svc.InvokeSync(act3.Name, act3.ArgumentList);
					}
					catch (Exception e)
					{
						log4.Debug("Exception caught step 3", e);
						throw e;
					}
					log4.Debug("Action(3): " + act3.Name);
					log4.Debug("Args cnt: " + act3.Arguments.Count);

					foreach (UPnPArgument argument in act3.ArgumentList)
					{
						if (argument.Direction == "out")
						{
							if (argument.Name == "NewLinkType")
							{
								fritzStatus.DslLinkType = argument.DataValue.ToString();
							}

							if (argument.Name == "NewLinkStatus")
							{
								fritzStatus.DslLinkInfo = argument.DataValue.ToString();
							}
						}
					}
				}

				// Reads the external IP and then the status info. Only IP connection services
				// match here, not PPP ones.
				if (svc.ServiceURN.Contains("WANIPConnection:1"))
				{
					UPnPAction act4 = svc.GetAction("GetExternalIPAddress");
					try
					{
						svc.InvokeSync(act4.Name, act4.ArgumentList);
					}
					catch (Exception e)
					{
						log4.Debug("Exception caught step 4", e);
						throw e;
					}
					log4.Debug("Action(4): " + act4.Name);
					log4.Debug("Args cnt: " + act4.Arguments.Count);

					foreach (UPnPArgument argument in act4.ArgumentList)
					{
						// Arguments here are matched by name only, without checking their
						// direction.
						if (argument.Name == "NewExternalIPAddress")
						{
							log4.Debug("NewExternalIPAddress:  " + argument.DataValue.ToString());
							fritzStatus.ExternalIP = argument.DataValue.ToString();
						}
					}

					act4 = svc.GetAction("GetStatusInfo");
					try
					{
						svc.InvokeSync(act4.Name, act4.ArgumentList);
					}
					catch (Exception e)
					{
						log4.Debug("Exception caught step 5", e);
						throw e;
					}
					log4.Debug("Action(5): " + act4.Name);
					log4.Debug("Args cnt: " + act4.Arguments.Count);
					log4.Debug("getStatusInfo: " + act4.ArgumentList.Length);
					foreach (UPnPArgument argument in act4.ArgumentList)
					{
						if (argument.Name == "NewConnectionStatus")
						{
							log4.Debug("NewConnectionStatus:  " + argument.DataValue.ToString());
							fritzStatus.ConnectionStatus = argument.DataValue.ToString();
						}

						if (argument.Name == "NewLastConnectionError")
						{
							fritzStatus.LastError = argument.DataValue.ToString();
						}

						if (argument.Name == "NewUptime")
						{
							fritzStatus.Uptime = (uint)argument.DataValue;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Logged and rethrown, so that getFritzHealth's status catch records procErr.
				log4.Debug("FritzBox getHealth", ex);
				throw ex;
			}
			return fritzStatus;
		}
	}
}
