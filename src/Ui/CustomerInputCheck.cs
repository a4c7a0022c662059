/*
 * Validates customer form input and reports the first failing field with a message for the user.
 * Checks run in order: name, then RustdeskId, then memo, so only one problem is reported at a
 * time. The Bad field of the Result tells the caller which input to mark.
 */
using System;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public static class CustomerInputCheck
    {
        public const int 이름최대 = 60;

        public const int 메모최대 = 200;

        public const int 번호최소자리 = 6;

        public const int 번호최대자리 = 16;

        public enum Field
        {
            None,
            Name,
            RustdeskId,
            Memo
        }

        public class Result
        {
            public bool Ok { get; set; }

            public string Message { get; set; }

            public Field Bad { get; set; }
        }

        public static Result Apply(string name, string rustdeskId, string memo)
        {
            // Lengths are checked after trimming, so a 62-character name with one space at each
            // end passes the 60 limit.
            string trimmedName = (name ?? "").Trim();
            string trimmedMemo = (memo ?? "").Trim();
            if (trimmedName.Length == 0)
            {
                return 틀림(Field.Name, "고객 이름을 넣어 주세요.");
            }
            if (trimmedName.Length > 이름최대)
            {
                return 틀림(Field.Name, "고객 이름이 너무 깁니다. " + 이름최대 + "자 안으로 줄여 주세요.");
            }
            // The ID is passed untrimmed, and any non-null return from RustdeskIdCheck.문제 becomes
            // the message.
            string idProblem = RustdeskIdCheck.문제(rustdeskId);
            if (idProblem != null)
            {
                return 틀림(Field.RustdeskId, idProblem);
            }
            if (trimmedMemo.Length > 메모최대)
            {
                return 틀림(Field.Memo, "메모가 너무 깁니다. " + 메모최대 + "자 안으로 줄여 주세요.");
            }
            // A successful Result leaves Message null.
            return new Result
            {
                Ok = true,
                Bad = Field.None
            };
        }

        private static Result 틀림(Field 칸, string 문구)
        {
            return new Result
            {
                Ok = false,
                Bad = 칸,
                Message = 문구
            };
        }
    }
}
