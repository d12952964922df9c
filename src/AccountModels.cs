/*
 * Two enums: account schedule modes and actions offered for the connection.
 */
namespace Aldemex.Windows;

internal enum AccountSchedule { IfIdle, Queued, Refresh }

internal enum ConnectionAction { ChooseServer, TopUp, Connect, Disconnect, Wait }
