/*
 * Plain data-contract shapes for staff, customers, customer edits and access-log rows. ApiClient
 * sends the input types as JSON bodies and reads its responses into the other types. Cache also
 * writes a List of Customer to customers.json in this same shape.
 */
using System.Runtime.Serialization;

namespace SupportConsole.Core
{
    // 서버가 보내는 글의 모습. 값만 둡니다 — 그러면 서버와 글을 주고받는
    // 쪽만 알면 되고, 화면에서 글을 손으로 뜯어보지 않아도 됩니다.

    [DataContract]
    public class Staff
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "loginId")] public string LoginId { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "isAdmin")] public bool IsAdmin { get; set; }
        [DataMember(Name = "disabled")] public bool Disabled { get; set; }
        [DataMember(Name = "mustChangePw")] public bool MustChangePw { get; set; }
        /// <summary>
        /// These counts are nullable, so a reply without the key reads as null and stays apart from
        /// a real count of 0.
        /// </summary>
        [DataMember(Name = "pcCount")] public int? PcCount { get; set; }
        // 고객 등록 한도. null 이면 정해 두지 않음.
        [DataMember(Name = "customerLimit")] public int? CustomerLimit { get; set; }
        [DataMember(Name = "customerCount")] public int? CustomerCount { get; set; }
    }

    [DataContract]
    public class Customer
    {
        /// <summary>
        /// Each DataMember Name is the key used both on the wire and in the local customers.json.
        /// Renaming one breaks reading server replies and cache files saved earlier.
        /// </summary>
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        [DataMember(Name = "memo")] public string Memo { get; set; }
        [DataMember(Name = "unattended")] public bool Unattended { get; set; }
        /// <summary>
        /// Timestamps such as this one and WipedAt stay as the server's strings, and nothing here
        /// parses them.
        /// </summary>
        [DataMember(Name = "lastAccessAt")] public string LastAccessAt { get; set; }   // 마지막 접속
        [DataMember(Name = "ownerStaffId")] public int? OwnerStaffId { get; set; }
        [DataMember(Name = "ownerName")] public string OwnerName { get; set; }
        [DataMember(Name = "wipedAt")] public string WipedAt { get; set; }
        /// <summary>
        /// This is nullable, so a missing key stays null instead of reading as false.
        /// </summary>
        [DataMember(Name = "wipeKept")] public bool? WipeKept { get; set; }
    }

    [DataContract]
    public class CustomerInput
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        [DataMember(Name = "memo")] public string Memo { get; set; }
    }

    [DataContract]
    public class CustomerOwnerInput : CustomerInput
    {
        /// <summary>
        /// EmitDefaultValue = true writes ownerStaffId even when it is null, so the body always
        /// carries the key.
        /// </summary>
        [DataMember(Name = "ownerStaffId", EmitDefaultValue = true)]
        public int? OwnerStaffId { get; set; }
    }

    /// <summary>접속 기록 한 줄.</summary>
    [DataContract]
    public class AccessLogRow
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "at")] public string At { get; set; }
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "staffId")] public int StaffId { get; set; }
        /// <summary>
        /// Unlike StaffId, CustomerId is nullable, so a row without a customer key reads as null
        /// rather than 0.
        /// </summary>
        [DataMember(Name = "customerId")] public int? CustomerId { get; set; }
        [DataMember(Name = "rustdeskId")] public string RustdeskId { get; set; }
        [DataMember(Name = "staffName")] public string StaffName { get; set; }
        [DataMember(Name = "customerName")] public string CustomerName { get; set; }
        [DataMember(Name = "note")] public string Note { get; set; }
    }
}
