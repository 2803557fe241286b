/*
 * Queries the warranty web service for one serial number and maps its JSON reply into
 * LenovoProductDetails with a list of LenovoWarrantyDetails. getDataViaWebRequest makes a single
 * request with a ClientID header and returns the body, or an empty string on any error.
 * getProductInformation retries once after ten seconds when the body is empty, then parses
 * product, model, warranty flag and each warranty entry. A failure in any step is logged at debug
 * level and makes the result null, while a reply reporting an unknown serial gives an object with
 * DataFound false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using log4net;

using Newtonsoft.Json.Linq;

using QuaneVex.Utilities;

namespace QuaneVex.Agents.Helpers.Lenovo {
	public class LenovoAPI {
		private static readonly ILog log4 = LogManager.GetLogger(typeof(LenovoAPI));

		/// <summary>
		/// Sent as the ClientID header on every request.
		/// </summary>
		private readonly string APITOKEN = "YOUR_LENOVO_CLIENT_ID";
		private const string BASE_URL = "http://supportapi.lenovo.com/v2.5/warranty?Serial={0}";

		public LenovoProductDetails getProductInformation(string serial) {
			LenovoProductDetails theLenovoProduct = new LenovoProductDetails();

			try {
				string jsonResult = getDataViaWebRequest(serial);
				// The retry happens only once; an empty second reply makes the whole result null.
				if (string.IsNullOrEmpty(jsonResult)) {
					System.Threading.Thread.Sleep(10000);
					jsonResult = getDataViaWebRequest(serial);
				}

				if (string.IsNullOrEmpty(jsonResult)) {
					theLenovoProduct = null;
				} else if (jsonResult.Contains("Serial Not Found")) {
					theLenovoProduct.DataFound = false;
				} else {
					theLenovoProduct.DataFound = true;

					// Load JSON
					JObject result = JObject.Parse(jsonResult);
					
					// Get JSON values
					try {
						// Product and InWarranty are required: a missing key makes the Value
						// access fail, and the inner catch nulls the whole result. Model alone
						// falls back to an empty string.
						theLenovoProduct.Product = ((JValue)result["Product"]).Value.ToString();
						theLenovoProduct.Model = (string)result["Model"] ?? String.Empty;
						theLenovoProduct.DataFound = true;

						// The value is parsed from its string form, so both JSON true and the text
						// "true" work, while other text throws.
						theLenovoProduct.InWarranty = Boolean.Parse(((JValue)result["InWarranty"]).Value.ToString());
												
						// A missing Warranty key leaves the list empty; each entry needs ID, Name,
						// Description, Type and End, or the whole result becomes null.
						JArray warrantyList = (JArray)result["Warranty"];
						if (warrantyList != null) {
							foreach (JToken warranty in warrantyList) {
								JObject theWarranty = (JObject)warranty;
								LenovoWarrantyDetails theWarrantyInfo = new LenovoWarrantyDetails();
								theWarrantyInfo.Id = ((JValue)theWarranty["ID"]).Value.ToString();
								theWarrantyInfo.Name = ((JValue)theWarranty["Name"]).Value.ToString();
								theWarrantyInfo.Desc = ((JValue)theWarranty["Description"]).Value.ToString();
								theWarrantyInfo.Type = ((JValue)theWarranty["Type"]).Value.ToString();

								try {
									// If the exact invariant-culture pattern fails, DateTime.Parse
									// retries with the current culture; if that also throws, the
									// result is nulled.
									theWarrantyInfo.ExpiresAt = DateTime.ParseExact(((JValue)theWarranty["End"]).Value.ToString(), "yyyy-MM-ddThh:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
								} catch(Exception ex) {
									log4.Debug("Lenovo Warrant date pars", ex);
									theWarrantyInfo.ExpiresAt = DateTime.Parse(((JValue)theWarranty["End"]).Value.ToString());
								}

								theLenovoProduct.Warranties.Add(theWarrantyInfo);
							}
						}
					} catch (Exception ex) {
						log4.Debug("Lenovo Warranty API, parsing part", ex);
						theLenovoProduct = null;
					}
				}
			} catch (Exception ex) {
				log4.Debug("Lenovo Warranty API", ex);
				theLenovoProduct = null;
			}
			return theLenovoProduct;
		}

		/// <summary>
		/// Any failure, including an error HTTP status that makes GetResponse throw, is logged and
		/// returns an empty string, which the caller treats as no reply.
		/// </summary>
		private string getDataViaWebRequest(string serial) {
			string jsonResult = string.Empty;
			try {
				var webRequest = (HttpWebRequest)WebRequest.Create(
					string.Format(BASE_URL, serial)
				);
				webRequest.Headers.Add("ClientID", APITOKEN);

				using (var webResponse = webRequest.GetResponse()) {
					using (var treader = new StreamReader(webResponse.GetResponseStream())) {
						jsonResult = treader.ReadToEnd();
					}
				}
			} catch (Exception ex) {
				log4.Debug("Lenovo API, web request", ex);
			}
			return jsonResult;
		}
	}

	/// <summary>
	/// Sorts the warranty that ends last first: that one decides how long the device is covered.
	/// </summary>
	public class LenovoWarrantyDetails : IComparable<LenovoWarrantyDetails> {
		/// <summary>
		/// A null other returns -1, so a real entry sorts before null; otherwise this compares
		/// other's date to this one, so the later date counts as smaller.
		/// </summary>
		public int CompareTo(LenovoWarrantyDetails other) {
			return other == null ? -1 : other.ExpiresAt.CompareTo(ExpiresAt);
		}

		private String id = String.Empty;
		private String name = String.Empty;
		private String desc = String.Empty;
		private String type = String.Empty;
		/// <summary>
		/// Stays MinValue until an End value is parsed.
		/// </summary>
		private DateTime expiresAt = DateTime.MinValue;

		public string Id {
			get { return id; }
			set { id = value; }
		}
		public string Name {
			get { return name; }
			set { name = value; }
		}
		public string Desc {
			get { return desc; }
			set { desc = value; }
		}
		public string Type {
			get { return type; }
			set { type = value; }
		}
		public DateTime ExpiresAt {
			get { return expiresAt; }
			set { expiresAt = value; }
		}
	}

	public class LenovoProductDetails {
		private String product = String.Empty;
		private Boolean inWarranty = false;
		private List<LenovoWarrantyDetails> warranties = new List<LenovoWarrantyDetails>();
		private Boolean dataFound = false;

		public string Product {
			get { return product; }
			set { product = value; }
		}
		public bool InWarranty {
			get { return inWarranty; }
			set { inWarranty = value; }
		}
		public List<LenovoWarrantyDetails> Warranties {
			get { return warranties; }
			set { warranties = value; }
		}
		public bool DataFound {
			get { return dataFound; }
			set { dataFound = value; }
		}
		public string Model { get; set; } = String.Empty;

		/// <summary>
		/// Fills this object from the warranty service (LenovoAPI); when no reply can be read,
		/// DataFound stays false.
		/// </summary>
		public void getProductInformation(string serial) {
			LenovoProductDetails found = new LenovoAPI().getProductInformation(serial);
			if (found == null) {
				return;
			}
			Product = found.Product;
			Model = found.Model;
			InWarranty = found.InWarranty;
			// The fetched object's list is taken over by reference, not copied.
			Warranties = found.Warranties;
			DataFound = found.DataFound;
		}
	}
}
