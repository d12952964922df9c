/*
 * Starts the account stand-in on the address given as the only argument (by default
 * http://localhost:8085/) and keeps it running until the process is stopped. Login codes are
 * printed here, since the stand-in sends no e-mail or Telegram message.
 */
using Aldemex.AccountService;

var prefix = args.Length > 0 ? args[0] : "http://localhost:8085/";
var store = new AccountStore();
store.CodeIssued += (identity, code) => Console.WriteLine($"Код для {identity}: {code}");
using var service = new AccountService(store, prefix);
Console.WriteLine($"Сервис аккаунта: {prefix}");
await Task.Delay(Timeout.Infinite);
