/*
 * Puts text on the Windows clipboard together with extra formats read by Windows clipboard
 * monitoring, history and cloud sync, and confirms the copy by reading it back. 비우기 later clears
 * the clipboard only if that same text is still there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace SupportConsole.Ui
{
    public static class 클립보드
    {
        /// <summary>
        /// These are Windows-defined clipboard format names; each is given a four-byte zero value
        /// below.
        /// </summary>
        public const string 감시에서빼기 = "ExcludeClipboardContentFromMonitorProcessing";
        public const string 기록에넣을까 = "CanIncludeInClipboardHistory";
        public const string 구름에올릴까 = "CanUploadToCloudClipboard";

        private const int 다시해보는횟수 = 5;
        private const int 쉬는밀리초 = 80;

        public static DataObject 기록에안남게담기(string 값)
        {
            var 담을것 = new DataObject();
            담을것.SetText(값 ?? "");
            담을것.SetData(감시에서빼기, 숫자영());
            담을것.SetData(기록에넣을까, 숫자영());
            담을것.SetData(구름에올릴까, 숫자영());
            return 담을것;
        }

        private static MemoryStream 숫자영()
        {
            // Four zero bytes, a 32-bit zero, in a new stream for each format.
            return new MemoryStream(new byte[4]);
        }

        public static async Task<bool> 넣기(string 값)
        {
            // Makes up to five attempts with 80 ms pauses between them and none after the last,
            // because the clipboard can be busy and its calls can throw.
            for (var 번 = 0; 번 < 다시해보는횟수; 번++)
            {
                // Passing false means the data is not kept after this program exits; if the
                // extended object fails, plain text is tried instead.
                try { Clipboard.SetDataObject(기록에안남게담기(값), false); }
                catch (Exception)
                {
                    try { Clipboard.SetDataObject(값, false); }
                    catch (Exception) { }
                }

                // Success is judged by reading the text back, not by the absence of an exception.
                if (들어있나(값)) return true;

                if (번 < 다시해보는횟수 - 1) await Task.Delay(쉬는밀리초);
            }
            return false;
        }

        public static bool 비우기(string 넣은값)
        {
            if (string.IsNullOrEmpty(넣은값)) return true;
            try
            {
                // Clears only while the clipboard still holds exactly this text, so anything
                // copied since is left alone; returns whether the text is gone.
                if (!들어있나(넣은값)) return true;
                Clipboard.Clear();
                return !들어있나(넣은값);
            }
            catch (Exception) { return false; }
        }

        private static bool 들어있나(string 값)
        {
            // Any clipboard exception counts as the text not being present.
            try { return Clipboard.ContainsText() && Clipboard.GetText() == 값; }
            catch (Exception) { return false; }
        }
    }
}
