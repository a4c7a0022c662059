/*
 * Keeps per-PC settings in memory with defaults, and moves them to and from settings.json in the
 * given folder through SettingsData, whose DataMember names fix the JSON keys. Load overwrites a
 * property only when the file holds a usable value, so missing or bad entries keep the defaults.
 * Save writes all four properties back and returns a message string instead of throwing. Load must
 * be called after construction for the stored values to apply.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace SupportConsole.Core
{
    /// <summary>
    /// PC별 설정. settings.json 에 저장한다.
    /// 서버 주소, RustDesk 경로, 고객 정렬, 이 PC의 RustDesk 번호.
    /// </summary>
    [DataContract]
    public class SettingsData
    {
        [DataMember(Name = "serverUrl")]
        public string ServerUrl { get; set; }

        [DataMember(Name = "rustDeskPath")]
        public string RustDeskPath { get; set; }

        [DataMember(Name = "customerSort")]
        public string CustomerSort { get; set; }

        [DataMember(Name = "myRustDeskId")]
        public string MyRustDeskId { get; set; }
    }

    public class Settings
    {
        public const string DefaultServerUrl = "https://remote.telnetra.kr/api";

        public const string SortName = "name";
        public const string SortRecent = "recent";

        /// <summary>이 PC의 RustDesk 번호.</summary>
        public string MyRustDeskId { get; set; } = "";

        private readonly string _dir;

        public Settings(string dir)
        {
            _dir = dir;
        }

        private string SettingsFile
        {
            get { return Path.Combine(_dir, "settings.json"); }
        }

        public string ServerUrl { get; set; } = DefaultServerUrl;

        // RustDesk 실행 파일 경로. 비어 있을 수 있다.
        public string RustDeskPath { get; set; } = "";

        // 고객 정렬. 기본은 최근순.
        public string CustomerSort { get; set; } = SortRecent;

        public void Load()
        {
            try
            {
                if (!File.Exists(SettingsFile)) { return; }
                var data = Json.To<SettingsData>(File.ReadAllText(SettingsFile));
                if (data == null) { return; }
                // A blank or whitespace-only server URL in the file keeps the current value, so it
                // cannot clear the default address.
                if (!string.IsNullOrWhiteSpace(data.ServerUrl))
                {
                    ServerUrl = data.ServerUrl;
                }
                // Unlike ServerUrl, an empty string from the file is accepted here; only a missing
                // key (null) leaves the value as it was.
                if (data.RustDeskPath != null)
                {
                    RustDeskPath = data.RustDeskPath;
                }
                if (data.MyRustDeskId != null)
                {
                    MyRustDeskId = data.MyRustDeskId;
                }
                // Only the two known sort keys are taken, compared case-sensitively, so "Name" or
                // any other text leaves the recent-first default.
                if (data.CustomerSort == SortName || data.CustomerSort == SortRecent)
                {
                    CustomerSort = data.CustomerSort;
                }
            }
            catch (Exception)
            {
                // 설정 파일을 못 읽어도 프로그램은 켜져야 한다. 기본값으로 시작한다.
            }
        }

        // null이면 저장했다. 글이 있으면 화면에 보일 문장.
        public string Save()
        {
            try
            {
                string text = Json.From(new SettingsData
                {
                    ServerUrl = ServerUrl,
                    RustDeskPath = RustDeskPath,
                    CustomerSort = CustomerSort,
                    MyRustDeskId = MyRustDeskId,
                });
                // A null result from Json.From is reported with the same message as a thrown
                // exception.
                if (text == null)
                {
                    return "설정을 저장하지 못했습니다. 다음에 프로그램을 열면 다시 지정해야 합니다. 디스크 공간과 폴더 권한을 확인해 주세요.";
                }
                if (!Directory.Exists(_dir))
                {
                    Directory.CreateDirectory(_dir);
                }
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                System.IO.File.WriteAllText(SettingsFile, text, new System.Text.UTF8Encoding(true));
                return null;
            }
            catch (Exception)
            {
                return "설정을 저장하지 못했습니다. 다음에 프로그램을 열면 다시 지정해야 합니다. 디스크 공간과 폴더 권한을 확인해 주세요.";
            }
        }
    }
}
