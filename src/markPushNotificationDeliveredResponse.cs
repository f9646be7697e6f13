/*
 * The delivered-push response body. MarkPushNotificationDeliveredRequest.Mark sets marked to
 * lowercase "true" or "false" and fills error only on failure.
 */
using System;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

using Utilities = Zalneza.Common.Utils.Utilities;

namespace Zalneza.TextmaxxPro.Api {
	[DataContract(Name = "markPushNotificationDeliveredResponse", Namespace = "https://api.smsplatform.example/sms/")]
	public class MarkPushNotificationDeliveredResponse {
		/// <summary>
		/// Starts as "false", so a failed call still serializes a definite value.
		/// </summary>
		[XmlElement(ElementName = "marked")]
		[DataMember(Name = "marked")]
		public string marked = Boolean.FalseString.ToLower();

		[XmlElement(ElementName = "error")]
		[DataMember(Name = "error")]
		public string error = string.Empty;
	}
}
