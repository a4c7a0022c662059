/*
 * Filters and orders customer lists for display, and converts a sort choice to and from a stored
 * setting string. Apply narrows a list by a trimmed query and Sort orders a list. Both skip null
 * entries, return a new list, and return an empty list when the input list is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public static class CustomerFilter
    {
        public static List<Customer> Apply(List<Customer> all, string query)
        {
            if (all == null)
            {
                return new List<Customer>();
            }
            // A null query counts as empty, and a blank query keeps every non-null customer.
            string q = (query ?? "").Trim();
            if (q.Length == 0)
            {
                return all.Where((Customer c) => c != null).ToList();
            }
            string lower = q.ToLowerInvariant();
            // The digits of the query are compared against the digits of each RustdeskId. When the
            // query has no digits this test is skipped, because an empty string is contained in
            // every string and would match all customers.
            string digits = Fmt.Digits(q);
            return all.Where(delegate(Customer c)
            {
                if (c == null)
                {
                    return false;
                }
                // Name, Memo and OwnerName are matched as substrings after lowercasing both sides
                // with the invariant culture, and null fields count as empty.
                if ((c.Name ?? "").ToLowerInvariant().Contains(lower))
                {
                    return true;
                }
                if ((c.Memo ?? "").ToLowerInvariant().Contains(lower))
                {
                    return true;
                }
                if ((c.OwnerName ?? "").ToLowerInvariant().Contains(lower))
                {
                    return true;
                }
                if (digits.Length > 0 && Fmt.Digits(c.RustdeskId).Contains(digits))
                {
                    return true;
                }
                return false;
            }).ToList();
        }

        public static List<Customer> Sort(List<Customer> list, CustomerSort sort)
        {
            if (list == null)
            {
                return new List<Customer>();
            }
            IEnumerable<Customer> source = from c in list
                where c != null
                select c;

            // Recent orders LastAccessAt descending by ordinal text comparison, not as parsed
            // dates, and a null LastAccessAt becomes "" and sorts last. Ties go to Name ignoring
            // case, then to Id.
            return sort == CustomerSort.Recent
                ? source.OrderByDescending(c => c.LastAccessAt ?? "", StringComparer.Ordinal).ThenBy(c => c.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Id).ToList()
                : source.OrderBy(c => c.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Id).ToList();
        }

        public static CustomerSort 설정값을정렬로(string 설정값)
        {
            // Only the exact string "name" gives Name, so null, "Name" or any other value falls
            // back to Recent.
            if (!(설정값 == "name"))
            {
                return CustomerSort.Recent;
            }
            return CustomerSort.Name;
        }

        public static string 정렬을설정값으로(CustomerSort 정렬)
        {
            // Inverse of 설정값을정렬로: Name gives "name" and every other value gives "recent", so a
            // round trip keeps the choice.
            if (정렬 != CustomerSort.Name)
            {
                return "recent";
            }
            return "name";
        }
    }
}
