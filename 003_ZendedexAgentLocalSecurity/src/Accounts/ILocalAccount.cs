/*
 * Settable properties shared by local accounts. LastPasswordChange and RelativeId are nullable, so
 * readers must handle missing values.
 */
namespace Zendedex.Agent.LocalSecurity.Accounts;

using System;

public interface ILocalAccount
{
    string HostName { get; set; }

    string MachineName { get; set; }

    string AccountName { get; set; }

    string RealName { get; set; }

    string Sid { get; set; }

    bool IsBuiltIn { get; set; }

    DateTime? LastPasswordChange { get; set; }

    AccountFlags Flags { get; set; }

    int? RelativeId { get; set; }
}
