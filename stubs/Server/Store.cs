// Stand-in for the game's servers: the in-memory accounts, sessions, characters and realm profiles they keep.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace StandIn.Server
{
    public sealed class Account
    {
        public string Id, Email, Password;
    }

    public sealed class Character
    {
        public string id, name, vocation, outfit;
        public int level;
        // Where the character last stood, so a rejoin puts it back there.
        public double x, y, z, ry;
        public bool placed;
        // A new character starts with a common weapon and armour in its bag, nothing worn.
        public readonly List<Item> bag = new List<Item> { new Item { id = "apprentice_staff", count = 1 }, new Item { id = "leather_tunic", count = 1 } };
        public readonly Dictionary<string, string> equipment = new Dictionary<string, string> { { "weapon", "" }, { "armor", "" }, { "trinket", "" } };
    }

    public sealed class Item
    {
        public string id { get; set; }
        public int count { get; set; }
    }

    public sealed class RealmProfile
    {
        public string Id, Name, Token;
    }

    // Everything lives behind one lock: the traffic is a few players on one machine.
    public static class Store
    {
        public static readonly object Gate = new object();
        public const int TokenSeconds = 3600;

        static readonly Dictionary<string, Account> accountsByEmail = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, (string account, DateTime expires, string refresh)> accessTokens = new Dictionary<string, (string, DateTime, string)>();
        static readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        static readonly Dictionary<string, Account> accountsById = new Dictionary<string, Account>();
        static readonly Dictionary<string, List<Character>> characters = new Dictionary<string, List<Character>>();
        static readonly Dictionary<string, RealmProfile> profilesByToken = new Dictionary<string, RealmProfile>();
        static readonly Dictionary<string, RealmProfile> profilesByAccount = new Dictionary<string, RealmProfile>();
        static readonly HashSet<string> characterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> realmNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static string NewId(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        public static Account FindByEmail(string email)
        {
            lock (Gate) return accountsByEmail.TryGetValue(email, out var a) ? a : null;
        }

        public static Account Create(string email, string password)
        {
            lock (Gate)
            {
                if (accountsByEmail.ContainsKey(email)) return null;
                var account = new Account { Id = Guid.NewGuid().ToString(), Email = email, Password = password };
                accountsByEmail[email] = account;
                accountsById[account.Id] = account;
                return account;
            }
        }

        // A session is an access token (an hour) plus a refresh token that is spent when used.
        public static (string access, string refresh) Open(Account account)
        {
            lock (Gate)
            {
                string access = NewId(24), refresh = NewId(16);
                accessTokens[access] = (account.Id, DateTime.UtcNow.AddSeconds(TokenSeconds), refresh);
                refreshTokens[refresh] = account.Id;
                return (access, refresh);
            }
        }

        public static Account Refresh(string refresh)
        {
            lock (Gate)
            {
                if (refresh == null || !refreshTokens.Remove(refresh, out var id)) return null;
                return accountsById[id];
            }
        }

        public static Account ByAccessToken(string access)
        {
            lock (Gate)
            {
                if (access == null || !accessTokens.TryGetValue(access, out var entry)) return null;
                if (entry.expires <= DateTime.UtcNow) { accessTokens.Remove(access); return null; }
                return accountsById[entry.account];
            }
        }

        public static void Logout(string access)
        {
            lock (Gate)
            {
                if (access != null && accessTokens.Remove(access, out var entry)) refreshTokens.Remove(entry.refresh);
            }
        }

        public static List<Character> Characters(Account account)
        {
            lock (Gate)
            {
                if (!characters.TryGetValue(account.Id, out var list)) characters[account.Id] = list = new List<Character>();
                return list;
            }
        }

        public static Character AddCharacter(Account account, string name, string vocation)
        {
            lock (Gate)
            {
                if (!characterNames.Add(name)) return null;
                var character = new Character { id = NewId(8), name = name, level = 1, vocation = string.IsNullOrEmpty(vocation) ? "Knight" : vocation, outfit = "knight" };
                Characters(account).Add(character);
                return character;
            }
        }

        public static bool RemoveCharacter(Account account, string id)
        {
            lock (Gate)
            {
                var character = Characters(account).Find(c => c.id == id);
                if (character == null) return false;
                Characters(account).Remove(character);
                characterNames.Remove(character.name);
                return true;
            }
        }

        // A local realm entry names its character; null when the name is taken.
        public static RealmProfile AddLocalProfile(string name)
        {
            lock (Gate)
            {
                if (!realmNames.Add(name)) return null;
                var profile = new RealmProfile { Id = NewId(8), Name = name, Token = NewId(24) };
                profilesByToken[profile.Token] = profile;
                return profile;
            }
        }

        // The hosted realm gives each signed-in account one character, named after its e-mail.
        public static RealmProfile ProfileOf(Account account)
        {
            lock (Gate)
            {
                if (profilesByAccount.TryGetValue(account.Id, out var profile)) return profile;
                string stem = account.Email.Split('@')[0], name = stem;
                for (int n = 2; !realmNames.Add(name); n++) name = stem + n;
                profile = new RealmProfile { Id = NewId(8), Name = name };
                profilesByAccount[account.Id] = profile;
                return profile;
            }
        }

        // Room tokens are either a local profile's token or a signed-in account's access token.
        public static RealmProfile ProfileByToken(string token)
        {
            if (token == null) return null;
            lock (Gate)
            {
                if (profilesByToken.TryGetValue(token, out var profile)) return profile;
            }
            var account = ByAccessToken(token);
            return account == null ? null : ProfileOf(account);
        }
    }
}
