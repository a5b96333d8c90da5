// Part of the stand-in for the game's server: accounts and one-time passes over https (/api/...).
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SeaServer;

public partial class Game
{
    static string Arg(Dictionary<string, string> b, string k) => b.TryGetValue(k, out var v) ? v ?? "" : "";
    static object Fail(string error) => new { ok = false, error };

    string Pass(Account a)
    {
        string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Tokens[t] = a;
        return t;
    }

    public object Register(Dictionary<string, string> b)
    {
        string login = Arg(b, "login").Trim(), pass = Arg(b, "password"), nick = Arg(b, "nick").Trim(), mail = Arg(b, "email").Trim();
        lock (Gate)
        {
            if (!Regex.IsMatch(login, "^[A-Za-z0-9]{3,20}$")) return Fail("Логин — латиница и цифры, от 3 знаков");
            if (pass.Length < 6) return Fail("Пароль — от 6 знаков");
            if (nick.Length < 3 || nick.Length > 16) return Fail("Имя капитана — от 3 до 16 знаков");
            if (!mail.Contains('@')) return Fail("Почта указана неверно");
            if (Accounts.ContainsKey(login.ToLowerInvariant())) return Fail("Этот логин уже занят");
            if (Accounts.Values.Any(a => string.Equals(a.Nick, nick, StringComparison.OrdinalIgnoreCase))) return Fail("Это имя уже носит другой капитан");
            var acc = new Account { Login = login, Password = pass, Nick = nick, Email = mail };
            Accounts[login.ToLowerInvariant()] = acc;
            Console.WriteLine($"Новый капитан: {nick} ({login})");
            return new { ok = true, token = Pass(acc), nick, tutorial = true };
        }
    }

    public object Login(Dictionary<string, string> b)
    {
        lock (Gate)
        {
            if (!Accounts.TryGetValue(Arg(b, "login").Trim().ToLowerInvariant(), out var acc) || acc.Password != Arg(b, "password"))
                return Fail("Неверный логин или пароль");
            return new { ok = true, token = Pass(acc), nick = acc.Nick, tutorial = !acc.TutorialDone };
        }
    }

    /// <summary>Гасит пропуск; живое соединение с ним закрывается кодом 4001.</summary>
    public object Logout(Dictionary<string, string> b)
    {
        lock (Gate)
        {
            string t = Arg(b, "token");
            if (!Tokens.Remove(t, out var acc)) return Fail("Пропуск не найден");
            if (acc.Player?.Conn?.Token == t) acc.Player.Conn.Close(4001, "Пропуск погашен");
            return new { ok = true };
        }
    }

    public object ResetRequest(Dictionary<string, string> b)
    {
        string who = Arg(b, "login").Trim();
        lock (Gate)
        {
            var acc = Accounts.Values.FirstOrDefault(a => new[] { a.Login, a.Email, a.Nick }.Any(x => string.Equals(x, who, StringComparison.OrdinalIgnoreCase)));
            if (acc != null)
            {
                string code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                ResetCodes[code] = acc.Login.ToLowerInvariant();
                Console.WriteLine($"Код сброса пароля для {acc.Login}: {code}");
            }
            return new { ok = true, via = "admin" };
        }
    }

    public object ResetConfirm(Dictionary<string, string> b)
    {
        string pass = Arg(b, "password");
        lock (Gate)
        {
            if (!ResetCodes.TryGetValue(Arg(b, "code").Trim(), out var login)) return Fail("Код не подходит");
            if (pass.Length < 6) return Fail("Пароль — от 6 знаков");
            ResetCodes.Remove(Arg(b, "code").Trim());
            Accounts[login].Password = pass;
            return new { ok = true };
        }
    }
}
