/*
 * Declares the WCF REST contract for the messaging service. Each operation maps an HTTP verb and a
 * URI template to a method that returns a raw Message, so the implementation builds the response
 * body and content type itself. Values in braces bind by name to the String parameters of the same
 * name, and a trailing Stream parameter receives the unparsed request body. Several paths, such as
 * cell/{cell}, ui/{cell}, pref/{key} and user/{id}, are shared by more than one operation. WCF
 * tells these apart by HTTP method, so a verb and template pair must stay unique.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// Operations marked WebGet answer GET; the rest take their verb from WebInvoke.
    /// </summary>
    [ServiceContract]
    public interface IMessageApi
    {
        /// <summary>
        /// POST with the cell in the path; the body arrives as an unread stream, so the
        /// implementation must read and parse it itself.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "verify/{cell}")]
        System.ServiceModel.Channels.Message Verify(String cell, Stream contents);
        /// <summary>
        /// A GET carries no body, so only the cell path segment is bound.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "verified/{cell}")]
        System.ServiceModel.Channels.Message Verified(String cell);
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "send/{cell}")]
        System.ServiceModel.Channels.Message Send(String cell, Stream contents);
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "received/{cell}")]
        System.ServiceModel.Channels.Message Received(String cell, Stream contents);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "stop/{cell}")]
        System.ServiceModel.Channels.Message Stop(String cell, Stream contents);
        /// <summary>
        /// All four segments arrive as strings. A non-numeric count, id or occurred still matches
        /// the template and must be rejected by the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "messages/{cell}/{count}/{id}/{occurred}")]
        System.ServiceModel.Channels.Message Messages(String cell, String count, String id, String occurred);
        /// <summary>
        /// from and to are raw path strings; any parsing or range checking happens in the
        /// implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "message/history/{cell}/{from}/{to}")]
        System.ServiceModel.Channels.Message History(String cell, String from, String to);
        [OperationContract]
        [WebGet(UriTemplate = "ui")]
        System.ServiceModel.Channels.Message Ui();
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "ui/{cell}")]
        System.ServiceModel.Channels.Message UiModify(String cell, Stream contents);
        /// <summary>
        /// Same path as UiModify; only the DELETE verb distinguishes the two.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "ui/{cell}")]
        System.ServiceModel.Channels.Message UiDiscard(String cell);
        [OperationContract]
        [WebGet(UriTemplate = "cells")]
        System.ServiceModel.Channels.Message Cells();
        /// <summary>
        /// GET, PUT and POST on cell/{cell} are three distinct operations chosen by verb; only PUT
        /// and POST bind a body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "cell/{cell}")]
        System.ServiceModel.Channels.Message Cell(String cell);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "cell/{cell}")]
        System.ServiceModel.Channels.Message CellModify(String cell, Stream contents);
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cell/{cell}")]
        System.ServiceModel.Channels.Message CellInit(String cell, Stream contents);
        [OperationContract]
        [WebGet(UriTemplate = "awaits")]
        System.ServiceModel.Channels.Message Awaits();
        [OperationContract]
        [WebGet(UriTemplate = "recents")]
        System.ServiceModel.Channels.Message Recents();
        [OperationContract]
        [WebGet(UriTemplate = "templates/{type}/{source}/{broadcast}")]
        System.ServiceModel.Channels.Message Templates(String type, String source, String broadcast);
        [OperationContract]
        [WebGet(UriTemplate = "template/{id}")]
        System.ServiceModel.Channels.Message Template(String id);
        [OperationContract]
        [WebGet(UriTemplate = "tokenize/{user}/{pass}")]
        System.ServiceModel.Channels.Message Tokenize(String user, String pass);
        /// <summary>
        /// Binds no path value and no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "tokenize")]
        System.ServiceModel.Channels.Message TokenDiscard();
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "pay/{cell}")]
        System.ServiceModel.Channels.Message Pay(String cell, Stream contents);
        [OperationContract]
        [WebGet(UriTemplate = "accounts/{cell}")]
        System.ServiceModel.Channels.Message Accounts(String cell);
        /// <summary>
        /// The literal template "variables" matches only the bare path, while "variables/{cell}"
        /// needs one more segment, so the two routes never overlap.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "variables")]
        System.ServiceModel.Channels.Message ClientVariables();
        [OperationContract]
        [WebGet(UriTemplate = "variables/{cell}")]
        System.ServiceModel.Channels.Message Variables(String cell);
        /// <summary>
        /// GET, PUT and DELETE on pref/{key} differ only by verb; only PreferenceModify receives a
        /// body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "pref/{key}")]
        System.ServiceModel.Channels.Message Preference(String key);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "pref/{key}")]
        System.ServiceModel.Channels.Message PreferenceModify(String key, Stream contents);
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "pref/{key}")]
        System.ServiceModel.Channels.Message PreferenceDiscard(String key);
        [OperationContract]
        [WebGet(UriTemplate = "users")]
        System.ServiceModel.Channels.Message Users();
        [OperationContract]
        [WebGet(UriTemplate = "user/{id}")]
        System.ServiceModel.Channels.Message User(String id);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "user/{id}")]
        System.ServiceModel.Channels.Message UserModify(String id, Stream contents);
        /// <summary>
        /// POST on "user" takes no id; the body alone describes the new user, while the other user
        /// operations address one by id.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user")]
        System.ServiceModel.Channels.Message UserAdd(Stream contents);
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{id}")]
        System.ServiceModel.Channels.Message UserDiscard(String id);
        /// <summary>
        /// count is a raw string segment; callers pass a number but the template accepts any text.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "broadcasts/pending/{count}")]
        System.ServiceModel.Channels.Message PendingBroadcasts(String count);
        [OperationContract]
        [WebGet(UriTemplate = "broadcast/{id}/recipients")]
        System.ServiceModel.Channels.Message BroadcastRecipients(String id);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "broadcast/{id}/processing")]
        System.ServiceModel.Channels.Message MarkBroadcastProcessing(String id);
        /// <summary>
        /// Unlike MarkBroadcastProcessing, completion carries a body stream as well as the id.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "broadcast/{id}/complete")]
        System.ServiceModel.Channels.Message MarkBroadcastComplete(String id, Stream contents);
        /// <summary>
        /// Mirrors the broadcast queue routes: a pending list by count, per-item detail, and then
        /// PUT transitions to processing and complete.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "uploads/pending/{count}")]
        System.ServiceModel.Channels.Message PendingUploads(String count);
        [OperationContract]
        [WebGet(UriTemplate = "upload/{id}/cells")]
        System.ServiceModel.Channels.Message UploadedCells(String id);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "upload/{id}/processing")]
        System.ServiceModel.Channels.Message MarkUploadProcessing(String id);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "upload/{id}/complete")]
        System.ServiceModel.Channels.Message MarkUploadComplete(String id, Stream contents);
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "broadcast")]
        System.ServiceModel.Channels.Message BroadcastAdd(Stream contents);
        /// <summary>
        /// GET with id and pin as path segments. OTPNAdd posts to otpn/{cell} with one segment and
        /// no Stream, so the two never collide and neither binds a body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "otpn/{id}/{pin}")]
        System.ServiceModel.Channels.Message OTPN(String id, String pin);
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "otpn/{cell}")]
        System.ServiceModel.Channels.Message OTPNAdd(String cell);
        /// <summary>
        /// Both batch and count arrive as unparsed strings.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "push/pending/{batch}/{count}")]
        System.ServiceModel.Channels.Message PendingPushNotifications(String batch, String count);
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "push/{id}/delivered")]
        System.ServiceModel.Channels.Message MarkPushNotificationDelivered(String id);
        /// <summary>
        /// Both this and StoreFile receive only a body stream and bind no path values.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "link/shorten")]
        System.ServiceModel.Channels.Message ShortenLink(Stream contents);
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "file/store")]
        System.ServiceModel.Channels.Message StoreFile(Stream contents);
    }
}
