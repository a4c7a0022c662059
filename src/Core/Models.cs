/*
 * Declares the JSON shapes exchanged with the server as DataContract classes, which Json.To and
 * Json.From read and write. Each DataMember Name is the exact JSON key, so renaming a C# property
 * is safe but changing a Name changes the wire format. On reading, keys that are absent leave the
 * property at its default (null, 0 or false) and unknown keys are ignored. On writing, members
 * marked EmitDefaultValue = false are left out when null, so the server sees the key as absent
 * rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportConsole.Core
{
    /// <summary>
    /// Returned by the senders that PendingFlush calls; only Ok is checked there.
    /// </summary>
    [DataContract]
    public class AccessRecorded
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "at")] public string At { get; set; }
        [DataMember(Name = "id")] public int Id { get; set; }
    }

    /// <summary>
    /// Truncated is read from the server as sent; Rows may be null if the key is missing.
    /// </summary>
    [DataContract]
    public class AccessLogPage
    {
        [DataMember(Name = "rows")] public List<AccessLogRow> Rows { get; set; }
        [DataMember(Name = "truncated")] public bool Truncated { get; set; }
    }

    /// <summary>
    /// Row shape for AdminLogPage; StaffId reads as 0 when absent.
    /// </summary>
    [DataContract]
    public class AdminLogRow
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "at")] public string At { get; set; }
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "target")] public string Target { get; set; }
        [DataMember(Name = "detail")] public string Detail { get; set; }
        [DataMember(Name = "staffId")] public int StaffId { get; set; }
        [DataMember(Name = "staffName")] public string StaffName { get; set; }
    }

    [DataContract]
    public class AdminLogPage
    {
        [DataMember(Name = "rows")] public List<AdminLogRow> Rows { get; set; }
        [DataMember(Name = "truncated")] public bool Truncated { get; set; }
    }

    [DataContract]
    public class LoginInput
    {
        [DataMember(Name = "loginId")] public string LoginId { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    /// <summary>
    /// Staff is a nested contract, deserialized by the same serializer.
    /// </summary>
    [DataContract]
    public class LoginResult
    {
        [DataMember(Name = "token")] public string Token { get; set; }
        [DataMember(Name = "staff")] public Staff Staff { get; set; }
    }

    /// <summary>
    /// Fields not sent in an error reply read as 0 or false, so RetryAfterSec = 0 cannot be told
    /// apart from "no value given".
    /// </summary>
    [DataContract]
    public class ErrorBody
    {
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "retryAfterSec")] public int RetryAfterSec { get; set; }
        [DataMember(Name = "mustChangePw")] public bool MustChangePw { get; set; }
    }

    [DataContract]
    public class OkBody
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "at")] public string At { get; set; }
    }

    [DataContract]
    public class CountBody
    {
        [DataMember(Name = "count")] public int Count { get; set; }
    }

    /// <summary>
    /// Three independent outcome fields; absent ones read as false or 0.
    /// </summary>
    [DataContract]
    public class DeleteResult
    {
        [DataMember(Name = "hidden")] public bool Hidden { get; set; }
        [DataMember(Name = "logCount")] public int LogCount { get; set; }
        [DataMember(Name = "unattendedCleared")] public bool UnattendedCleared { get; set; }
    }

    [DataContract]
    public class PasswordBody
    {
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    /// <summary>
    /// FinishedAgo is nullable so a JSON null or missing key stays null, while StartedAgo and
    /// CustomerId fall back to 0.
    /// </summary>
    [DataContract]
    public class InstallStatus
    {
        [DataMember(Name = "startedAgo")] public int StartedAgo { get; set; }
        [DataMember(Name = "finishedAgo")] public int? FinishedAgo { get; set; }
        [DataMember(Name = "newId")] public string NewId { get; set; }
        [DataMember(Name = "customerId")] public int CustomerId { get; set; }
    }

    [DataContract]
    public class UnattendedInput
    {
        [DataMember(Name = "on")] public bool On { get; set; }
    }

    /// <summary>
    /// Password is a plain string and may be null when the key is absent.
    /// </summary>
    [DataContract]
    public class UnattendedResult
    {
        [DataMember(Name = "unattended")] public bool Unattended { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    /// <summary>
    /// CreatedAt and ExpiresAt stay as the server's strings; nothing here parses them.
    /// </summary>
    [DataContract]
    public class StaffPc
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        [DataMember(Name = "memo")] public string Memo { get; set; }
        [DataMember(Name = "createdAt")] public string CreatedAt { get; set; }
        [DataMember(Name = "expiresAt")] public string ExpiresAt { get; set; }
    }

    [DataContract]
    public class StaffPcInput
    {
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        [DataMember(Name = "memo")] public string Memo { get; set; }
    }

    /// <summary>
    /// Carries only the ID, unlike StaffPcInput which also has Memo.
    /// </summary>
    [DataContract]
    public class MyPcInput
    {
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
    }

    [DataContract]
    public class StaffInput
    {
        [DataMember(Name = "loginId")] public string LoginId { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "isAdmin")] public bool IsAdmin { get; set; }
    }

    /// <summary>
    /// TempPassword comes back with the created Staff in one reply.
    /// </summary>
    [DataContract]
    public class StaffCreated
    {
        [DataMember(Name = "staff")] public Staff Staff { get; set; }
        [DataMember(Name = "tempPassword")] public string TempPassword { get; set; }
    }

    [DataContract]
    public class TempPasswordBody
    {
        [DataMember(Name = "tempPassword")] public string TempPassword { get; set; }
    }

    [DataContract]
    public class DisabledInput
    {
        [DataMember(Name = "disabled")] public bool Disabled { get; set; }
    }

    /// <summary>
    /// Three counts; any key the server omits reads as 0.
    /// </summary>
    [DataContract]
    public class StaffCounts
    {
        [DataMember(Name = "logCount")] public int LogCount { get; set; }
        [DataMember(Name = "pcCount")] public int PcCount { get; set; }
        [DataMember(Name = "customerCount")] public int CustomerCount { get; set; }
    }

    [DataContract]
    public class NewPasswordInput
    {
        /// <summary>
        /// Left out of the JSON entirely when null, so a request with only newPassword can be sent.
        /// </summary>
        [DataMember(Name = "currentPassword", EmitDefaultValue = false)]
        public string CurrentPassword { get; set; }
        [DataMember(Name = "newPassword")] public string NewPassword { get; set; }
    }

    [DataContract]
    public class PasswordChanged
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "token")] public string Token { get; set; }
        [DataMember(Name = "staff")] public Staff Staff { get; set; }
    }

    [DataContract]
    public class AdminInput
    {
        [DataMember(Name = "isAdmin")] public bool IsAdmin { get; set; }
    }

    [DataContract]
    public class CustomerLimitInput
    {
        /// <summary>
        /// A null Limit is written as "limit": null rather than dropped.
        /// </summary>
        [DataMember(Name = "limit", EmitDefaultValue = true)] public int? Limit { get; set; }
    }

    [DataContract]
    public class AccessLogInput
    {
        /// <summary>
        /// Either key is dropped when null, so a body can carry just the customer ID, just the
        /// RustDesk ID, or both.
        /// </summary>
        [DataMember(Name = "customerId", EmitDefaultValue = false)] public int? CustomerId { get; set; }
        [DataMember(Name = "rustdeskId", EmitDefaultValue = false)] public string RustdeskId { get; set; }
    }

    [DataContract]
    public class NoteInput
    {
        [DataMember(Name = "note")] public string Note { get; set; }
    }

    [DataContract]
    public class RecentPeer
    {
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        [DataMember(Name = "ip")] public string Ip { get; set; }
        [DataMember(Name = "localIps")] public List<string> LocalIps { get; set; }
        [DataMember(Name = "winVer")] public string WinVer { get; set; }
        /// <summary>
        /// Since is a long, matching RecentPeers.Now; both are kept as raw numbers.
        /// </summary>
        [DataMember(Name = "since")] public long Since { get; set; }
        [DataMember(Name = "customer")] public Customer Customer { get; set; }
        [DataMember(Name = "pcName")] public string PcName { get; set; }
        [DataMember(Name = "winUser")] public string WinUser { get; set; }
        [DataMember(Name = "supportingBy")] public string SupportingBy { get; set; }
        [DataMember(Name = "supportedBy")] public string SupportedBy { get; set; }
    }

    [DataContract]
    public class RecentPeerDone
    {
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        /// <summary>
        /// Kind is omitted from the JSON when null.
        /// </summary>
        [DataMember(Name = "kind", EmitDefaultValue = false)] public string Kind { get; set; }
    }

    [DataContract]
    public class RecentPeers
    {
        /// <summary>
        /// Peers may be null when the key is missing, so callers should not assume a list.
        /// </summary>
        [DataMember(Name = "available")] public bool Available { get; set; }
        [DataMember(Name = "now")] public long Now { get; set; }
        [DataMember(Name = "peers")] public List<RecentPeer> Peers { get; set; }
    }

    [DataContract]
    public class CompanySettings
    {
        [DataMember(Name = "desktopShortcut")] public bool DesktopShortcut { get; set; }
        [DataMember(Name = "desktopShortcutName")] public string DesktopShortcutName { get; set; }
    }

    [DataContract]
    public class CompanySettingsInput
    {
        [DataMember(Name = "desktopShortcut")] public bool DesktopShortcut { get; set; }
        /// <summary>
        /// A null name is omitted, so only desktopShortcut is sent.
        /// </summary>
        [DataMember(Name = "desktopShortcutName", EmitDefaultValue = false)]
        public string DesktopShortcutName { get; set; }
    }
}
