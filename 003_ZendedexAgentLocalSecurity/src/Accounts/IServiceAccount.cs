/*
 * A read-only view of a service account's name, id, support state and password.
 */
using System;

namespace Zendedex.Agent.LocalSecurity.Accounts;

public interface IServiceAccount
{
    string Username { get; }
    Guid Guid { get; }
    bool IsSupported { get; }
    string GetPassword { get; }
}
