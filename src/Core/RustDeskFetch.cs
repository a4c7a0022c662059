using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SupportConsole.Core;

namespace SupportConsole.Core
{
    // 판에 올린 원격 프로그램을 담당자 PC에 자동으로 받아 둔다
    //
    // 판 쪽지의 도장을 공개열쇠로 확인하고, 받은 파일이 쪽지에 적힌 것과 같은지는 길이와 SHA256 지문으로 맞춰 본다.
    public static class RustDeskFetch
    {
        // 받을 파일 이름.
        public const string 파일이름 = "melvato_remote-host=remote.telnetra.kr,key=QvSj9N6fxSWuRVoMB3vT6VVLe3j6iulskrhkOdUx49U=.exe";

        // 판에서 원격 프로그램을 받는 자리. 서버 뿌리 주소에 붙인다.
        public const string 받는길 = "/download/melvato_remote.exe";

        // 덩어리로 나눠 받아 어디까지 받았나를 알린다.
        private const int 덩어리 = 64 * 1024;

        private static readonly TimeSpan 받기기다릴시간 = TimeSpan.FromMinutes(10);

        // ========================================================
        // 판 쪽지
        // 판은 파일의 판, 길이, SHA256 지문과 도장을 담아 이 자리로 돌려준다.
        public const string 쪽지길 = "/download/rustdesk-version.json";

        // 쪽지 도장을 확인하는 공개열쇠.
        public const string 쪽지공개열쇠 =
            "<RSAKeyValue><Modulus>sPLmqgZZvvsnJ3v1ESGcjRinGB0VFPpfoETzAYTf4A1FEguMFy4KDqeUyQ8ocmH+igxh9Z1sBT0vThlS0n41/3iGYirLtI47nxSLSptd0Yp2NlT41byuB3EtcOwshq2/xh0gnIXw33zYEi2k7Kund34ewWoiRw1b5qUUTKsVKqc3qRCu4gI4j0bLF0YwmIFRRHPCiMdi0jwljdLD38GXePIvJ+sAP8ng/duDQM1HuTLXJoU75CWyzzfGbU4fWVO5fDRj/XyWuwOQ7U3fkL2ERTr9jXgtXefi5pRU+POzI13aVGKtzjHvU51MTNy4aNkqnfslZgAg67P0OObFk+qMwyL6lWlrSOitW1qkYiXILJH8zSlqQ1cOdqnMu7tzKHNkT9iXUYBRXQsKquoN4dDW+RvXKOs/ajjobdY3oMPOBGHQpXhQIqhoy5QM0C4l9V0oPK8VHI+gR/OyQNbKzPOfnfM34OfVV+Z8NDBwVuSgo3wFV/GATFulMItobdYN8fpF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // 쪽지 기다림은 받기보다 짧게 둔다.
        private static readonly TimeSpan 쪽지기다릴시간 = TimeSpan.FromSeconds(10);

        // 받을 파일이 든 폴더.
        public static string 받을폴더(string 자료폴더)
        {
            return Path.Combine(자료폴더, "rustdesk");
        }

        // 받을 파일의 전체 자리
        public static string 받을자리(string 자료폴더)
        {
            return Path.Combine(받을폴더(자료폴더), 파일이름);
        }

        // 서버 주소에서 끝의 "/"와 "/api"를 떼어 낸 뿌리 주소. 비어 있으면 "".
        public static string 뿌리(string serverUrl)
        {
            string 주소 = (serverUrl ?? "").Trim().TrimEnd('/');
            if (주소.Length == 0)
            {
                return "";
            }
            if (주소.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                주소 = 주소.Substring(0, 주소.Length - "/api".Length);
            }
            return 주소;
        }

        // 원격 프로그램을 받을 주소. 서버 주소가 없으면 "".
        public static string 받을주소(string serverUrl)
        {
            string 주소 = 뿌리(serverUrl);
            return 주소.Length != 0 ? 주소 + 받는길 : "";
        }

        // 판 쪽지를 받을 주소. 서버 주소가 없으면 "".
        public static string 쪽지주소(string serverUrl)
        {
            string 주소 = 뿌리(serverUrl);
            return 주소.Length != 0 ? 주소 + 쪽지길 : "";
        }

        // ========================================================
        // 도장을 찍은 글: 머리, 판, 크기, 지문을 LF로 이어 붙인다.
        // 이 넷이 한 글자라도 어긋나면 도장이 맞지 않는다.
        public static string 도장글(string 판, string 크기, string 지문)
        {
            return "rustdesk-note-v1\n" + 판 + "\n" + 크기 + "\n" + 지문;
        }

        // 쪽지의 도장(Base64)을 공개열쇠로 SHA256 RSA 서명으로 확인한다. 도장이 없거나 못 읽으면 false.
        private static bool 도장이맞나(판쪽지 쪽지, string 공개열쇠, Func<string, string, string, string> 찍은글)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(쪽지.도장)) { return false; }
                byte[] 확인글 = Encoding.UTF8.GetBytes(
                    찍은글(쪽지.판, 쪽지.크기.ToString(System.Globalization.CultureInfo.InvariantCulture), 쪽지.지문));
                byte[] 도장 = Convert.FromBase64String(쪽지.도장.Trim());
                using (RSACryptoServiceProvider 물 = new RSACryptoServiceProvider())
                {
                    물.PersistKeyInCsp = false;
                    물.FromXmlString(공개열쇠);
                    return 물.VerifyData(확인글, "SHA256", 도장);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 쪽지 글을 풀어 본다. 엉뚱한 글이거나 도장이 맞지 않으면 null을 돌린다.
        public static 판쪽지 쪽지읽기(string json)
        {
            return 쪽지읽기(json, 쪽지공개열쇠);
        }

        public static 판쪽지 쪽지읽기(string json, string 공개열쇠)
        {
            return 쪽지읽기(json, 공개열쇠, RustDeskFetch.도장글);
        }

        public static 판쪽지 쪽지읽기(string json, string 공개열쇠, Func<string, string, string, string> 찍은글)
        {
            판쪽지 받은것 = Json.To<판쪽지>(json);
            if (받은것 == null) { return null; }
            if (string.IsNullOrWhiteSpace(받은것.판) || 받은것.크기 <= 0) { return null; }
            if (받은것.지문 == null ||
                !System.Text.RegularExpressions.Regex.IsMatch(받은것.지문, "^[0-9a-fA-F]{64}$"))
            {
                return null;
            }
            if (!도장이맞나(받은것, 공개열쇠, 찍은글)) { return null; }
            받은것.판 = 받은것.판.Trim();
            받은것.지문 = 받은것.지문.ToLowerInvariant();
            return 받은것;
        }

        // 판에 올라온 쪽지를 내려받아 확인한다. 못 읽으면 왜 그랬는지를 곁들인다.
        public static Task<쪽지결과> 쪽지받기(string serverUrl, System.Threading.CancellationToken 멈춤)
        {
            return 쪽지받기(serverUrl, 멈춤, 쪽지공개열쇠);
        }

        public static Task<쪽지결과> 쪽지받기(
            string serverUrl,
            System.Threading.CancellationToken 멈춤,
            string 공개열쇠)
        {
            return 쪽지받기(
                쪽지주소(serverUrl),
                쪽지기다릴시간,
                글 => 쪽지읽기(글, 공개열쇠),
                멈춤);
        }

        // 주소와 읽기 방식을 따로 받는 모양.
        public static async Task<쪽지결과> 쪽지받기(
            string 주소,
            TimeSpan 기다릴시간,
            Func<string, 판쪽지> 읽기,
            System.Threading.CancellationToken 멈춤)
        {
            if (string.IsNullOrEmpty(주소))
            {
                return new 쪽지결과 { 기록줄 = "서버 주소가 비어 있다" };
            }

            try
            {
                using (HttpClient http = new HttpClient { Timeout = 기다릴시간 })
                {
                    using (HttpResponseMessage 답 = await http.GetAsync(주소, 멈춤).ConfigureAwait(false))
                    {
                        if (!답.IsSuccessStatusCode)
                        {
                            return new 쪽지결과 { 기록줄 = "판 쪽지 받기 실패 " + (int)답.StatusCode + " " + 주소 };
                        }
                        string 글 = await 답.Content.ReadAsStringAsync().ConfigureAwait(false);
                        판쪽지 쪽지 = 읽기(글);
                        return 쪽지 == null
                            ? new 쪽지결과
                            {
                                기록줄 = "판 쪽지를 못 읽었거나 도장이 맞지 않다 (" + (글 ?? "").Length + "자)",
                            }
                            : new 쪽지결과 { 쪽지 = 쪽지 };
                    }
                }
            }
            catch (Exception ex)
            {
                return new 쪽지결과
                {
                    기록줄 = "판 쪽지 받기 실패 " + ex.GetType().Name + ": " + (ex.Message ?? "").Replace("\r\n", " ").Replace("\n", " "),
                };
            }
        }

        // 쪽지를 못 읽었을 때 도장만 틀렸는지를 결과에 함께 적는 모양.
        public static async Task<쪽지결과> 쪽지받기(
            string 주소,
            TimeSpan 기다릴시간,
            string 공개열쇠,
            Func<string, string, string, string> 찍은글,
            System.Threading.CancellationToken 멈춤)
        {
            string 받은글 = null;
            쪽지결과 결과 = await 쪽지받기(
                주소, 기다릴시간,
                글 =>
                {
                    받은글 = 글;
                    return 쪽지읽기(글, 공개열쇠, 찍은글);
                },
                멈춤).ConfigureAwait(false);
            if (결과.쪽지 == null && 받은글 != null && 도장만틀렸나(받은글, 공개열쇠, 찍은글))
            {
                결과.도장틀림 = true;
            }
            return 결과;
        }

        // 판·크기·지문은 다 맞는데 도장만 안 맞는지.
        public static bool 도장만틀렸나(
            string json,
            string 공개열쇠,
            Func<string, string, string, string> 찍은글)
        {
            판쪽지 받은것 = Json.To<판쪽지>(json);
            if (받은것 == null) { return false; }
            if (string.IsNullOrWhiteSpace(받은것.판) || 받은것.크기 <= 0) { return false; }
            if (받은것.지문 == null ||
                !System.Text.RegularExpressions.Regex.IsMatch(받은것.지문, "^[0-9a-fA-F]{64}$"))
            {
                return false;
            }
            return 쪽지읽기(json, 공개열쇠, 찍은글) == null;
        }

        // 화면에 보일 문구
        public static class 문구
        {
            public const string 못받았다 = "원격 프로그램을 자동으로 준비하지 못했습니다. 접속할 때 파일을 직접 고르시면 됩니다.";
        }

        // 받은 파일의 SHA256 지문. 파일이 안 읽히면 null.
        public static string 지문구하기(string 자리)
        {
            try
            {
                using (SHA256 해시 = SHA256.Create())
                using (FileStream 읽을것 = File.OpenRead(자리))
                {
                    byte[] 결과 = 해시.ComputeHash(읽을것);
                    StringBuilder 적을것 = new StringBuilder(결과.Length * 2);
                    foreach (byte 하나 in 결과) { 적을것.Append(하나.ToString("x2")); }
                    return 적을것.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 받은 파일이 쪽지에 적힌 것과 같은 파일이냐. 크기가 다르면 볼 일이 없고, 크기까지 같으면 지문으로 본다.
        public static bool 맞는파일인가(string 자리, long 기대크기, string 기대지문)
        {
            try
            {
                FileInfo 자리정보 = new FileInfo(자리);
                if (!자리정보.Exists || 자리정보.Length != 기대크기) { return false; }
                string 지문 = 지문구하기(자리);
                return 지문 != null && string.Equals(지문, 기대지문, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 견줄 파일을 고른다. 설정에 적힌 길을 쓸 수 있으면 그 길, 아니면 후보 가운데 첫 번들 파일.
        // 아무것도 없으면 null.
        public static string 견줄파일(string 설정경로, System.Collections.Generic.IList<string> 후보들)
        {
            if (RustDesk.설정자리를쓸까(설정경로)) { return 설정경로; }
            if (후보들 != null)
            {
                foreach (string 후보 in 후보들)
                {
                    if (RustDesk.IsBundledLauncher(후보)) { return 후보; }
                }
            }
            return null;
        }

        // 쪽지를 내려받아야 하는 것인가.
        //   견줄 파일이 없음 → 필요하다.
        //   번들 파일이 아님 → 필요 없다.
        //   번들 파일 → 본체가 돌고 있지 않을 때만 필요하다.
        public static bool 쪽지가필요한가(string 견줄파일, bool 본체가도나)
        {
            if (견줄파일 == null) { return true; }
            if (!RustDesk.IsBundledLauncher(견줄파일)) { return false; }
            return !본체가도나;
        }

        // 무엇을 할까. 쪽지가 없거나 번들 파일이 아니거나 같은 파일이면 그대로,
        // 견줄 파일이 없으면 받기, 본체가 돌지 않으면 바꾸기, 돌고 있으면 다음에.
        public static 할일 무엇을할까(판쪽지 쪽지, string 견줄파일, bool 같은파일인가, bool 본체가도나)
        {
            if (쪽지 == null) { return 할일.그대로; }
            if (견줄파일 == null) { return 할일.받기; }
            if (!RustDesk.IsBundledLauncher(견줄파일)) { return 할일.그대로; }
            if (같은파일인가) { return 할일.그대로; }
            if (!본체가도나) { return 할일.바꾸기; }
            return 할일.다음에;
        }

        // 바꾼 뒤의 설정 경로. 설정이 견줄 파일을 가리키고 있었을 때만 새 자리로 바꾼다.
        // 고객이 손으로 고른 다른 파일은 가만둔다.
        public static string 바꾼뒤설정경로(string 설정경로, string 견줄파일, string 새자리)
        {
            if (string.IsNullOrEmpty(설정경로) || 견줄파일 == null) { return 설정경로; }
            return string.Equals(설정경로, 견줄파일, StringComparison.OrdinalIgnoreCase) ? 새자리 : 설정경로;
        }

        // 원격 프로그램을 받아 확인한다. 서버 주소나 쪽지가 없으면 받지 않는다.
        public static async Task<받기결과> 받기(
            string serverUrl,
            string 자료폴더,
            판쪽지 쪽지,
            Action<long, long> 진행,
            System.Threading.CancellationToken 멈춤)
        {
            string 주소 = 받을주소(serverUrl);
            if (주소.Length == 0 || 쪽지 == null)
            {
                return 받기결과.안됨(문구.못받았다, "서버 주소나 판 쪽지가 없다");
            }

            return await 받아서확인하기(
                주소, 받을자리(자료폴더), 쪽지.크기, 쪽지.지문, 진행, 멈춤).ConfigureAwait(false);
        }

        // 주소와 받을 자리를 따로 받는 모양.
        public static async Task<받기결과> 받아서확인하기(
            string 주소,
            string 받을자리,
            long 기대크기,
            string 기대지문,
            Action<long, long> 진행,
            System.Threading.CancellationToken 멈춤)
        {
            // 임시 파일로 받아 확인한 뒤에 제자리로 옮긴다.
            string 임시 = 받을자리 + ".tmp";
            try
            {
                string 폴더 = Path.GetDirectoryName(받을자리);
                if (!string.IsNullOrEmpty(폴더) && !Directory.Exists(폴더))
                {
                    Directory.CreateDirectory(폴더);
                }
                try
                {
                    if (File.Exists(임시)) { File.Delete(임시); }
                }
                catch (Exception)
                {
                }

                using (HttpClient http = new HttpClient { Timeout = 받기기다릴시간 })
                using (HttpResponseMessage 답 = await http.GetAsync(주소, HttpCompletionOption.ResponseHeadersRead, 멈춤)
                           .ConfigureAwait(false))
                {
                    if (!답.IsSuccessStatusCode)
                    {
                        return 받기결과.안됨(문구.못받았다, "받기 실패 " + (int)답.StatusCode + " " + 주소);
                    }

                    long 전체크기 = 답.Content.Headers.ContentLength ?? -1;
                    using (var 들어오는것 = await 답.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream 쓸것 = new FileStream(
                               임시, FileMode.Create, FileAccess.Write, FileShare.None, 덩어리, true))
                    {
                        byte[] 그릇 = new byte[덩어리];
                        long 받음 = 0;
                        int 읽은만큼;
                        while ((읽은만큼 = await 들어오는것.ReadAsync(그릇, 0, 그릇.Length, 멈춤).ConfigureAwait(false)) > 0)
                        {
                            await 쓸것.WriteAsync(그릇, 0, 읽은만큼, 멈춤).ConfigureAwait(false);
                            받음 += 읽은만큼;
                            진행?.Invoke(받음, 전체크기);
                        }
                    }
                }

                // 내려받은 파일의 크기와 SHA256이 쪽지의 그것과 같은지 확인한다.
                if (!맞는파일인가(임시, 기대크기, 기대지문))
                {
                    long 받은것크기 = -1;
                    try { 받은것크기 = new FileInfo(임시).Length; } catch (Exception) { }
                    치우기(임시);
                    var 실패 = 받기결과.안됨(문구.못받았다, "받은 것이 확인한 파일과 다르다 (크기 " + 받은것크기 + ", 기대 " + 기대크기 + ")");
                    실패.다른파일 = true;
                    return 실패;
                }

                if (File.Exists(받을자리))
                {
                    File.Replace(임시, 받을자리, null, true);
                }
                else
                {
                    File.Move(임시, 받을자리);
                }

                return 받기결과.잘됨(받을자리);
            }
            catch (OperationCanceledException)
            {
                치우기(임시);
                return 멈춤.IsCancellationRequested
                    // 멈춤으로 끊긴 것은 안내 문구를 띄우지 않는다.
                    ? 받기결과.안됨(null, "")
                    : 받기결과.안됨(문구.못받았다, "받는 데 너무 오래 걸려 끊었다");
            }
            catch (Exception ex)
            {
                치우기(임시);
                return 받기결과.안됨(문구.못받았다, ex.GetType().Name + ": " + (ex.Message ?? "").Replace("\r\n", " ").Replace("\n", " "));
            }
        }

        // 받다 만 파일을 남기지 않는다.
        private static void 치우기(string 자리)
        {
            try { if (File.Exists(자리)) { File.Delete(자리); } } catch (Exception) { }
        }
    }

    // 원격 연결 기록을 치우는 쪽.
    //
    // RustDesk는 연결한 번호마다 `<RoamingAppData>\RustDesk\config\peers\<번호>.toml` 낱장을 남긴다.
    public static class RustDesk기록
    {
        // 원격 연결 기록이 들어 있는 폴더.
        public static string 폴더()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RustDesk", "config", "peers");
        }

        // 하나를 지우는 결과
        public enum 지운결과
        {
            지움,
            없음,
            못지움,
            // 번호로 쓸 수 없는 모양이면 건드리지 않는다
            번호아님,
        }

        // 고른 번호의 기록 하나를 지운다.
        public static 지운결과 하나지우기(string 폴더, string 번호)
        {
            // 파일 이름으로 쓰이는 번호라 숫자가 아닌 모양은 쓸어낸다
            if (string.IsNullOrEmpty(번호) || 번호.Length > 20) { return 지운결과.번호아님; }
            foreach (char 글 in 번호)
            {
                if (글 < '0' || 글 > '9') { return 지운결과.번호아님; }
            }

            try
            {
                if (string.IsNullOrEmpty(폴더))
                {
                    return 지운결과.없음;
                }
                string 자리 = Path.Combine(폴더, 번호 + ".toml");
                if (!File.Exists(자리))
                {
                    return 지운결과.없음;
                }
                File.Delete(자리);
                return 지운결과.지움;
            }
            catch (Exception)
            {
                // 잠겨 있거나 권한이 없을 때
                return 지운결과.못지움;
            }
        }

        // 폴더의 *.toml 기록을 모두 지운다. 폴더 자체는 남긴다.
        // 지운 갯수를 돌린다. 폴더가 없으면 0.
        public static int 다지우기(string 폴더)
        {
            int 지운수 = 0;
            try
            {
                if (string.IsNullOrEmpty(폴더) || !Directory.Exists(폴더))
                {
                    return 0;
                }
                foreach (string 파일 in Directory.GetFiles(폴더, "*.toml", SearchOption.TopDirectoryOnly))
                {
                    if (!string.Equals(Path.GetExtension(파일), ".toml", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        File.Delete(파일);
                        지운수++;
                    }
                    catch (Exception)
                    {
                        // 잠겨 있는 낱장은 건너뛴다
                    }
                }
            }
            catch (Exception)
            {
                // 폴더를 읽지 못해도 다른 일을 막지는 않는다
            }
            return 지운수;
        }
    }

    // 관리 프로그램을 끄면 RustDesk 도 같이 끄는 길.
    public static class RustDesk함께끄기
    {
        public const string 기록머리 = "프로그램 끝 - RustDesk 같이 끄기";

        public const int 내리기기다림밀리초 = 20000;
        public const int 내리기간격밀리초 = 500;

        // 끌 후보 목록.
        public static List<지울것> 후보(string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            return Wipe.후보만들기(
                자료폴더, true, Wipe.목록만들기(자료폴더, true, 앱데이터, 로컬앱데이터));
        }

        // 지금 열려 있는 원격 창이 몇인가. 못 세면 0.
        public static int 원격창수(string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            try
            {
                var 프로세스번호들 = new HashSet<int>();
                foreach (var 잡힌것 in 켜진것끄기.찾기(
                    후보(자료폴더, 앱데이터, 로컬앱데이터),
                    자료폴더, 앱데이터, 로컬앱데이터))
                {
                    프로세스번호들.Add(잡힌것.번호);
                }
                return 원격창.열린수(프로세스번호들);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // 끈다. 5초까지만 기다린다.
        public static 끈결과 끄기(string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            try
            {
                return 켜진것끄기.끄기(
                    후보(자료폴더, 앱데이터, 로컬앱데이터),
                    자료폴더, 앱데이터, 로컬앱데이터, 5000, 100, null, null,
                    기록머리);
            }
            catch (Exception)
            {
                return new 끈결과();
            }
        }

        // 끌 것인지. 창이 없거나 물을 수단이 없으면 묻지 않고 끈다.
        public static bool 끌까(int 원격창수, Func<int, bool> 묻기)
        {
            if (원격창수 <= 0 || 묻기 == null) { return true; }
            return 묻기(원격창수);
        }

        public static string 확인문구(int 원격창수)
        {
            return "고객 원격 창이 " + 원격창수 + "개 열려 있습니다.\n"
                + "관리 프로그램을 끄면 RustDesk 도 같이 꺼져 원격 연결이 끊깁니다.\n\n"
                + "끄려면 [확인], 계속 쓰려면 [취소]를 눌러 주세요.";
        }

        // RustDesk 본체 창이 뜨기를 기다렸다가 내려 둔다.
        public static void 본체창내리기맡기기()
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    for (int 지난 = 0; 지난 < 내리기기다림밀리초; 지난 += 내리기간격밀리초)
                    {
                        IntPtr 창 = 원격창.본체창찾기();
                        if (창 != IntPtr.Zero)
                        {
                            원격창.내리기(창);
                            Log.남기기("RustDesk 창을 내려 두었다", "켠 뒤 " + (지난 / 1000.0).ToString("0.0") + "초");
                            return;
                        }
                        await System.Threading.Tasks.Task.Delay(내리기간격밀리초);
                    }
                    Log.남기기("RustDesk 창을 내려 두지 못했다", (내리기기다림밀리초 / 1000).ToString() + "초 안에 본체 창이 안 보였다");
                }
                catch (Exception ex)
                {
                    try { Log.남기기("RustDesk 창을 내려 두지 못했다", ex.GetType().Name); } catch (Exception) { }
                }
            });
        }
    }
}
