// Stand-in for the vendor's web service of the GIF tool: the accounts, SMS codes and WeChat scans it keeps,
// in memory. Nothing here takes a payment; only an in-process caller (a test) may mark an account paid
// through MarkPaid.
using System.Text.RegularExpressions;

namespace ApiServer
{
    public class User
    {
        public string Uid { get; init; }
        public string OpenKey { get; init; }
        public string Phone { get; set; } = "";
        public string Nickname { get; init; }
        public int PackDay { get; set; }
    }

    public class Store
    {
        private readonly object locker = new object();
        private readonly Dictionary<string, User> users = new();
        // phone -> the last code sent to it
        private readonly Dictionary<string, string> smsCodes = new();
        // guid -> the user who confirmed the scan, null while waiting
        private readonly Dictionary<string, User> scans = new();
        private int lastUid = 10000;

        /// <summary>
        /// Makes a 6-digit code for the phone; null when the number is not a mainland mobile number.
        /// </summary>
        public string SendCode(string phone)
        {
            if (phone == null || !Regex.IsMatch(phone, @"^1\d{10}$"))
                return null;
            string code = Random.Shared.Next(100000, 1000000).ToString();
            lock (locker)
                smsCodes[phone] = code;
            return code;
        }

        /// <summary>
        /// The code last sent to the phone (what the user would read on it).
        /// </summary>
        public string SmsCode(string phone)
        {
            lock (locker)
                return smsCodes.GetValueOrDefault(phone);
        }

        /// <summary>
        /// Uses up the phone's code: the account of that phone (made at the first sign-in), or with bindUid the
        /// account that gets the phone bound. Null when the code is wrong.
        /// </summary>
        public User CheckCode(string phone, string code, string bindUid)
        {
            lock (locker)
            {
                if (phone == null || code == null || smsCodes.GetValueOrDefault(phone) != code)
                    return null;
                smsCodes.Remove(phone);
                if (!string.IsNullOrEmpty(bindUid) && users.TryGetValue(bindUid, out var bound))
                {
                    bound.Phone = phone;
                    return bound;
                }
                return users.Values.FirstOrDefault(u => u.Phone == phone) ?? NewUser("用户" + phone[^4..], phone);
            }
        }

        public string NewScan()
        {
            string guid = Guid.NewGuid().ToString("N");
            lock (locker)
                scans[guid] = null;
            return guid;
        }

        /// <summary>
        /// What a scan in WeChat would do: a new WeChat account (no phone) signs in with this code.
        /// </summary>
        public bool ConfirmScan(string guid)
        {
            lock (locker)
            {
                if (guid == null || !scans.TryGetValue(guid, out var user))
                    return false;
                scans[guid] = user ?? NewUser("微信用户" + (lastUid + 1), "");
                return true;
            }
        }

        /// <summary>
        /// The account that confirmed the scan; null while it waits or for an unknown guid.
        /// </summary>
        public User ScanUser(string guid)
        {
            lock (locker)
                return guid == null ? null : scans.GetValueOrDefault(guid);
        }

        /// <summary>
        /// The account, when the key is the one it signed in with.
        /// </summary>
        public User FindUser(string uid, string openKey)
        {
            lock (locker)
                return uid != null && users.TryGetValue(uid, out var user) && user.OpenKey == openKey ? user : null;
        }

        public bool HasUser(string uid)
        {
            lock (locker)
                return uid != null && users.ContainsKey(uid);
        }

        /// <summary>
        /// Adds membership days to the account. No HTTP route leads here: the stand-in answers unpaid.
        /// </summary>
        public void MarkPaid(string uid, int days)
        {
            lock (locker)
                users[uid].PackDay += days;
        }

        private User NewUser(string nickname, string phone)
        {
            var user = new User { Uid = (++lastUid).ToString(), OpenKey = Guid.NewGuid().ToString("N"), Nickname = nickname, Phone = phone };
            users[user.Uid] = user;
            return user;
        }
    }
}
