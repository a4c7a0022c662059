using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SupportConsole.Core
{
    public class PendingAccess
    {
        public int? CustomerId { get; set; }
        public string RustdeskId { get; set; }   // CustomerId 가 없을 때 쓰는 번호
        public int? StaffId { get; set; }        // 누구의 것인지(null = 적지 않음)
    }

    /// <summary>
    /// 이 PC 에 남기는 글들: 고객 목록 사본과, 서버에 아직 못 보낸 접속 기록.
    /// </summary>
    public class Cache
    {
        private const string CACHE_SAVE_FAILED_MSG =
            "고객 목록을 이 PC 에 저장하지 못했습니다. 서버가 안 될 때 목록을 못 볼 수 있습니다. 디스크 공간과 폴더 권한을 확인해 주세요.";
        private const string QUEUE_RD_FAILED_MSG =
            "고객 번호가 올바르지 않아 이 PC 에 적어 두지 못했습니다. 이번 접속이 기록에 안 남습니다. RustDesk 화면에 보이는 숫자를 확인해 주세요.";
        private const string QUEUE_WRITE_FAILED_MSG =
            "접속 기록을 이 PC 에 임시로 남기지 못했습니다. 이번 접속이 기록에 안 남을 수 있습니다. 디스크 공간과 폴더 권한을 확인해 주세요.";

        private readonly string _dir;
        private readonly int? _주인;   // 로그인한 직원
        private string CustomersFile => Path.Combine(_dir, "customers.json");
        private string PendingFile => Path.Combine(_dir, "pending-access.txt");
        private string CustomersOwnerFile => Path.Combine(_dir, "customers-owner.txt");

        public Cache(string dir, int? 주인 = null) { _dir = dir; _주인 = 주인; }

        // 주인이 정해져 있고 줄에 직원이 적혀 있으면 같은 직원일 때만 내 것입니다.
        // 그 밖에는 내 것으로 봅니다.
        private bool 내것인가(PendingAccess p)
        {
            if (_주인 != null && p.StaffId != null)
                return p.StaffId.Value == _주인.Value;
            return true;
        }
        private void EnsureDir() { if (!Directory.Exists(_dir)) Directory.CreateDirectory(_dir); }

        /// <summary>
        /// 고객 목록을 저장합니다. 주인이 있으면 누구의 목록인지도 함께 적습니다.
        /// 실패하면 화면에 보일 글을, 성공하면 null 을 돌려줍니다.
        /// </summary>
        public string SaveCustomers(List<Customer> list)
        {
            try { var s = Json.From(list); if (s == null) return CACHE_SAVE_FAILED_MSG; EnsureDir();
                // The old owner file is removed before the list is written, so a crash between the
                // two writes leaves no owner file; LoadCustomers then returns empty instead of
                // showing the list under the wrong staff member.
                if (File.Exists(CustomersOwnerFile)) File.Delete(CustomersOwnerFile);
                File.WriteAllText(CustomersFile, s, new UTF8Encoding(true));
                if (_주인 != null) File.WriteAllText(CustomersOwnerFile, _주인.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), new UTF8Encoding(true));
                return null; }
            catch (Exception) { return CACHE_SAVE_FAILED_MSG; }
        }
        public List<Customer> LoadCustomers()
        {
            try
            {
                if (!File.Exists(CustomersFile)) return new List<Customer>();
                if (_주인 != null)
                {
                    // 다른 직원이 남긴 목록은 보여 주지 않습니다.
                    if (!File.Exists(CustomersOwnerFile)) return new List<Customer>();
                    // The UTF8Encoding(true) used in SaveCustomers writes a BOM; it is stripped
                    // here so that "42" written earlier still matches 42.
                    if (File.ReadAllText(CustomersOwnerFile).Trim().TrimStart('\uFEFF') != _주인.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) return new List<Customer>();
                }
                // An unreadable or corrupt file gives an empty list rather than an exception; the
                // offline view simply shows no customers.
                return Json.To<List<Customer>>(File.ReadAllText(CustomersFile)) ?? new List<Customer>();
            }
            catch (Exception) { return new List<Customer>(); }
        }

        /// <summary>서버에 못 보낸 접속을 한 줄로 쌓아 둡니다.</summary>
        public string QueueAccess(int customerId) { return 한줄쌓기(기록을줄로(new PendingAccess { CustomerId = customerId, StaffId = _주인 })); }

        /// <summary>목록 밖의 PC 는 번호로 쌓아 둡니다.</summary>
        public string QueueAccessByNumber(string rustdeskId)
        {
            var rd = RustDesk.Digits(rustdeskId);
            // An ID with no digits is rejected here, because it would be written as "n:" and then
            // skipped when the file is read back.
            if (rd.Length == 0) return QUEUE_RD_FAILED_MSG;
            return 한줄쌓기(기록을줄로(new PendingAccess { RustdeskId = rd, StaffId = _주인 }));
        }

        private string 한줄쌓기(string 한줄)
        {
            // Each call appends one line and rewrites nothing, so records queued earlier survive a
            // crash during this write.
            try { EnsureDir(); File.AppendAllText(PendingFile, 한줄 + Environment.NewLine, new UTF8Encoding(true)); return null; }
            catch (Exception) { return QUEUE_WRITE_FAILED_MSG; }
        }
        public List<PendingAccess> ReadPending()
        {
            // Reads but never removes; lines are removed only by ClearPending once the records
            // have been sent.
            try { if (!File.Exists(PendingFile)) return new List<PendingAccess>(); return 내것만(줄을기록으로(File.ReadAllLines(PendingFile))); }
            catch (Exception) { return new List<PendingAccess>(); }
        }

        // 줄의 꼴:
        //   "s:N " = 앞에 붙는 직원 번호(없어도 됨),
        //   "c:N"  = 고객 번호(앞말 없이 숫자만 있어도 같음),
        //   "n:번호" = RustDesk 번호.
        //  읽지 못하는 줄은 건너뜁니다.
        private static List<PendingAccess> 줄을기록으로(string[] 줄들)
        {
            var list = new List<PendingAccess>();
            foreach (var raw in 줄들)
            {
                var line = (raw ?? "").Trim();
                if (line.Length == 0) continue;
                int? staffId = null;
                if (line.StartsWith("s:"))
                {
                    int sp = line.IndexOf(' ');
                    int sid;
                    // A line that starts with "s:" but has no space or has a non-numeric ID is
                    // skipped entirely, not read as unowned.
                    if (sp < 0 || !int.TryParse(line.Substring(2, sp - 2), out sid)) continue;
                    staffId = sid;
                    line = line.Substring(sp + 1).Trim();
                }
                if (line.StartsWith("n:")) { var rd = RustDesk.Digits(line.Substring(2)); if (rd.Length > 0) list.Add(new PendingAccess { RustdeskId = rd, StaffId = staffId }); }
                else
                {
                    if (line.StartsWith("c:")) line = line.Substring(2);
                    if (int.TryParse(line, out var cid)) list.Add(new PendingAccess { CustomerId = cid, StaffId = staffId });
                }
            }
            return list;
        }

        private static string 기록을줄로(PendingAccess p)
            => (p.StaffId != null ? "s:" + p.StaffId.Value + " " : "") + (p.CustomerId != null ? "c:" + p.CustomerId.Value : "n:" + p.RustdeskId);

        private List<PendingAccess> 내것만(List<PendingAccess> 전부)
        {
            var 내 = new List<PendingAccess>();
            foreach (var p in 전부) if (내것인가(p)) 내.Add(p);
            return 내;
        }
        public int PendingCount() => ReadPending().Count;

        /// <summary>
        /// 밀린 내 것의 수. 읽지 못하면 null.
        /// </summary>
        public int? 밀린개수읽기()
        {
            try
            {
                if (!File.Exists(PendingFile)) return 0;
                return 내것만(줄을기록으로(File.ReadAllLines(PendingFile))).Count;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 내 것이 아닌 밀린 줄의 수. 읽지 못하면 null.
        /// </summary>
        public int? 남의밀린개수읽기()
        {
            try
            {
                if (!File.Exists(PendingFile)) return 0;
                int 남 = 0;
                foreach (var p in 줄을기록으로(File.ReadAllLines(PendingFile)))
                    if (!내것인가(p)) 남++;
                return 남;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 쌓인 것 중 내 것을 *앞에서 N 개* 지웁니다 — 보낸 만큼만. 남의 것은 그대로 둡니다.
        /// </summary>
        public void ClearPending(int howMany)
        {
            if (howMany <= 0) return;
            try
            {
                if (!File.Exists(PendingFile)) return;
                var 전부 = 줄을기록으로(File.ReadAllLines(PendingFile));
                var 남길전체 = new List<PendingAccess>();
                int 지울 = 0;
                foreach (var p in 전부)
                {
                    // Removes the first howMany of this user's lines in file order, matching the
                    // order ReadPending returned them in; other staff members' lines are written
                    // back unchanged.
                    if (지울 < howMany && 내것인가(p)) { 지울++; continue; }
                    남길전체.Add(p);
                }
                // Unreadable lines are not in 전부, so rewriting the file also drops them.
                if (남길전체.Count == 0) File.Delete(PendingFile);
                else
                {
                    var 남길줄 = new List<string>();
                    foreach (var p in 남길전체) 남길줄.Add(기록을줄로(p));
                    File.WriteAllLines(PendingFile, 남길줄, new UTF8Encoding(true));
                }
            }
            catch (Exception) { }
        }
    }
}
