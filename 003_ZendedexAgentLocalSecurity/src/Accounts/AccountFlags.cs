/*
 * Bit flags describing a local account's status and password settings; values combine with bitwise
 * OR.
 */
using System;

namespace Zendedex.Agent.LocalSecurity.Accounts;

[Flags]
public enum AccountFlags : uint
{
    Script = 1,
    AccountDisabled = 2,
    Lockout = 16,
    PasswordNotreqd = 32,
    PasswordCantChange = 64,
    NormalAccount = 512,
    DontExpirePassword = 65536,
    PasswordExpired = 8388608,
}
