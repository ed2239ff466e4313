/*
 * Extension methods on InventoryEvent that find or add resources for files and user accounts,
 * keyed by a hash or SID string. GetResolvedSidResource is the entry point for SIDs. It returns a
 * resource already on the event, or, when asked to add one, resolves the SID through
 * SecurityIdentifierDetails. It then hands the result to the local user, global user or global
 * account builder. Each builder checks the event first, so a repeated key returns the existing
 * resource.
 */
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Diagnostics;
using System;
using System.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent.ApplicationControl
{
  public static class ResourceTypeExtensions
  {
    [Obsolete]
    public static ResourceInventory GetFileResource(this InventoryEvent invEvt, string fileSha1Hash)
    {
      var result = invEvt.GetResource(fileSha1Hash, null);
      if (result == null)
      {
        result = invEvt.AddResource(fileSha1Hash, ResourceTypes.File);
        var resourceKey = result.Resource.ResourceTypeKeys[ResourceTypeKeys.Hash];
        resourceKey.Create = true;
        resourceKey.Element.SetAttributeValue("AlgorithmGuid", AlgorithmResources.Hash_SHA1);
        resourceKey.Element.SetAttributeValue("Hash", fileSha1Hash);
      }

      return result;
    }

    public static ResourceInventory AddLocalUserResource(this InventoryEvent invEvt, SecurityIdentifierDetails userSid)
    {
      var localUser = invEvt.GetResource(userSid.Sid, null);

      if (localUser != null)
        return localUser;

      localUser = invEvt.AddResource(userSid.Sid);
      if (localUser == null)
      {
        Logger.Warning("Unable to resolve Local User Resource ({0}) SID ({1}).  Ignoring", userSid.ToString(), userSid.Sid);
        return localUser;
      }

      localUser.Name = string.Format(@"{0}\{1}", userSid.Domain, userSid.AccountName);
      localUser.Resource.ResourceTypeId = ResourceTypes.LocalUser;
      var globalAccountsDetailsResourceKey = localUser.Resource.ResourceTypeKeys[ResourceTypeKeys.GlobalAccountDetails_DomainRid];
      globalAccountsDetailsResourceKey.Element.SetAttributeValue("AccountDomain", AgentState.Id);
      globalAccountsDetailsResourceKey.Element.SetAttributeValue("Rid", userSid.Rid);
      return localUser;

    }

    /// <summary>
    /// Used when a SID cannot be resolved, so the SID itself is both the name and the key value. A
    /// failure setting the key is logged and the resource is still returned.
    /// </summary>
    public static ResourceInventory AddGlobalAccountResource(this InventoryEvent invEvt, string userSid, Guid resourceTypeId)
    {
      var globalAccount = invEvt.GetResource(userSid);
      if (globalAccount == null)
      {
        globalAccount = invEvt.AddResource(userSid);
        if (globalAccount != null)
        {
          globalAccount.Resource.ResourceTypeId = resourceTypeId;
          globalAccount.Name = userSid;
          try
          {
            var globalAccountResourceKey = globalAccount.Resource.ResourceTypeKeys[ResourceTypeKeys.GlobalAccountDetails_Sid];
            globalAccountResourceKey.Element.SetAttributeValue("SID", userSid);
          }
          catch (Exception ex)
          {
            Logger.Exception(ex, TraceEventType.Error, "Error adding GlobalAccountDetails_Sid type key for SID {0}", userSid);
          }
        }
        else
        {
          Logger.Warning("CSidResourceEvent - Unable to resolve Global User SID ({0}).  Ignoring", userSid);
        }
      }

      return globalAccount;
    }
    /// <summary>
    /// Besides the SID key, stores the account name and domain upper-cased, so user1 in corp
    /// becomes UserId USER1 and Domain CORP. A null Domain leaves that attribute unset, since
    /// SetAttributeValue with null removes it.
    /// </summary>
    public static ResourceInventory AddGlobalUserResource(this InventoryEvent invEvt, SecurityIdentifierDetails userSid)
    {
      var ret = invEvt.GetResource(userSid.Sid);
      if (ret != null)
      {
        return ret;
      }

      ret = invEvt.AddResource(userSid.Sid);
      if (ret == null)
      {
        Logger.Warning("CSidResourceEvent - Unable to resolve Global User SID ({0}).  Ignoring", userSid);
        return ret;
      }

      ret.Resource.ResourceTypeId = ResourceTypes.User;
      ret.Name = userSid.AccountName;

      try
      {
        var globalAccountResourceKey = ret.Resource.ResourceTypeKeys[ResourceTypeKeys.GlobalAccountDetails_Sid];
        globalAccountResourceKey.Element.SetAttributeValue("SID", userSid.ToString());
      }
      catch (Exception ex)
      {
        Logger.Exception(ex, TraceEventType.Error, "AddGlobalUserResourceException encountered building Builtin Global User SID Resource Key");
      }

      var globalAccountsUserIdDomainResourceKey = ret.Resource.ResourceTypeKeys[ResourceTypeKeys.GlobalWindowsUsers_UserIdDomain_Keyed];
      globalAccountsUserIdDomainResourceKey.Element.SetAttributeValue("UserId", userSid.AccountName.ToUpper());
      globalAccountsUserIdDomainResourceKey.Element.SetAttributeValue("Domain", userSid.Domain?.ToUpper());

      return ret;
    }

    public static ResourceInventory GetResolvedSidResource(this InventoryEvent invEvt, string sid, bool bAdd = false)
    {
      return GetResolvedSidResource(invEvt, sid, null, bAdd);
    }

    /// <summary>
    /// An existing resource is returned even when bAdd is false; otherwise the result is null
    /// unless bAdd is set. A failed resolution takes the global account path only when
    /// resourceTypeId is given, and throws otherwise. A resolved user is local when its domain
    /// equals this machine's name and global otherwise. Any other SidNameUse gives null.
    /// </summary>
    public static ResourceInventory GetResolvedSidResource(this InventoryEvent invEvt, string sid, Guid? resourceTypeId, bool bAdd = false)
    {
      var retResource = invEvt.GetResource(sid);

      if (retResource != null)
        return retResource;

      if (!bAdd)
        return null;

      ResourceInventory addedResource = null;
      var userSidDetails = ResolveSidDetailsNE(sid);
      if (userSidDetails == null)
      {
        if (resourceTypeId.HasValue)
          addedResource = invEvt.AddGlobalAccountResource(sid, resourceTypeId.Value);
        else
          throw new InvalidOperationException("SID resolution failed, and resourceTypeId has no value.");
      }
      else if (userSidDetails.SidNameUse == SidNameUse.SidTypeUser)
      {
        if (userSidDetails.Domain == Environment.MachineName)
          addedResource = invEvt.AddLocalUserResource(userSidDetails);
        else
          addedResource = invEvt.AddGlobalUserResource(userSidDetails);
      }
      return addedResource;
    }

    /// <summary>
    /// Exceptions from Resolve are logged and become null, which callers treat as an unresolved
    /// SID.
    /// </summary>
    public static SecurityIdentifierDetails ResolveSidDetailsNE(string sid)
    {
      SecurityIdentifierDetails result = null;

      try
      {
        result = SecurityIdentifierDetails.Resolve(sid);
      }
      catch (Exception ex)
      {
        Logger.Exception(ex, TraceEventType.Error, "Error resolving SID \"{0}\".", sid);
      }
      return result;
    }
  }
}
