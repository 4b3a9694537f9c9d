using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Quaberia.Ipc.Server;

// PIPE SECURITY - the allowlist, explicitly.
//
// NETWORK is denied outright: the pipe is local-only. Allowed client groups may read and write, but are
// denied CREATE_NEW_INSTANCE / CHANGE_PERMISSIONS / TAKE_OWNERSHIP, so they cannot instantiate new pipe
// instances, rewrite this ACL or take ownership. Full control stays with LocalSystem, the account the
// service runs as, and Administrators.
//
// Deny beats Allow, and an access check consults the caller's whole token, not just its user SID. A deny
// for a group the service's own token holds would therefore lock the service out of its own pipe. That
// membership is read from the current token, never from a hardcoded list, and the deny is skipped for it.
[SupportedOSPlatform("windows")]
internal static class IpcSecurity
{
    public static PipeSecurity Build(
        IpcServerOptions options,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Rules are added deny first, then allow; the canonical ordering still places deny entries
        // ahead of allow entries, so a group's denied rights stay denied even though it later gets
        // read and write.
        PipeSecurity security = new();

        SecurityIdentifier localSystem = new(WellKnownSidType.LocalSystemSid, null);
        SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // A token without a user SID cannot be given its own full-control entry, so the build
        // fails instead of producing an ACL that might lock the service out.
        SecurityIdentifier currentUser = identity.User
            ?? throw new IpcConfigurationException("Could not determine the current process SID.");

        // The service's own token: its user SID and every group it holds.
        HashSet<SecurityIdentifier> membership = [currentUser];
        // Groups can be null for some identities; an empty collection then means only the user SID
        // is checked against the allowlist.
        foreach (IdentityReference reference in identity.Groups ?? new IdentityReferenceCollection())
        {
            // Only SID-typed references can be compared with the allowlist SIDs; other reference
            // types are ignored.
            if (reference is SecurityIdentifier group)
            {
                membership.Add(group);
            }
        }

        // DENY ACE. The pipe is local-only.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        logger.LogDebug("IPC pipe ACL: NETWORK denied; the pipe is local-only.");

        List<SecurityIdentifier> skippedGroups = [];
        // The same SIDs are granted read and write below; this loop only decides which of them
        // also get the instance, permission and ownership deny.
        foreach (SecurityIdentifier group in options.AllowedClientSids)
        {
            // SKIP the deny for any group the service's own token is a member of.
            if (membership.Contains(group))
            {
                skippedGroups.Add(group);
                // Such a group still gets the read and write allow below, but without the deny its
                // members may also create instances, change the ACL or take ownership through the
                // group's rights.
                continue;
            }

            security.AddAccessRule(new PipeAccessRule(
                group,
                PipeAccessRights.CreateNewInstance
                    | PipeAccessRights.ChangePermissions
                    | PipeAccessRights.TakeOwnership,
                AccessControlType.Deny));
        }

        // The skips are EXPECTED for well-known SIDs and must not read as a misconfiguration, so they are
        // logged as information; a skipped account SID is logged as a warning.
        if (skippedGroups.Count > 0)
        {
            // Account SIDs name real domain or machine accounts and groups, so skipping one means
            // the service account belongs to a client group; well-known SIDs such as Authenticated
            // Users are expected to match LocalSystem.
            bool allWellKnown = skippedGroups.All(s => !s.IsAccountSid());
            logger.Log(
                allWellKnown ? LogLevel.Information : LogLevel.Warning,
                "IPC pipe ACL: Deny ACE skipped for {Sids} because the service's own token holds them; the deny "
                + "would block the service from creating its own pipe instances. Expected for well-known SIDs "
                + "(AllowAllLocalUsers grants Authenticated Users, which LocalSystem holds) and for console-hosted "
                + "spikes and tests; a production service account should not be a member of its own client group.",
                string.Join(", ", skippedGroups.Select(s => s.Value)));
        }

        // ALLOW ACEs. Full control stays with LocalSystem, the account the service runs as, and
        // Administrators.
        security.AddAccessRule(new PipeAccessRule(
            localSystem,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // When the service runs as LocalSystem this repeats the entry above; under another
        // account, such as a console host in tests, it keeps the running process in control of its
        // own pipe.
        security.AddAccessRule(new PipeAccessRule(
            currentUser,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            administrators,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        foreach (SecurityIdentifier client in options.AllowedClientSids)
        {
            // Read + write only: no CREATE_NEW_INSTANCE / CHANGE_PERMISSIONS / TAKE_OWNERSHIP.
            security.AddAccessRule(new PipeAccessRule(
                client,
                PipeAccessRights.ReadData
                    | PipeAccessRights.WriteData
                    | PipeAccessRights.ReadExtendedAttributes
                    | PipeAccessRights.WriteExtendedAttributes
                    | PipeAccessRights.ReadAttributes
                    | PipeAccessRights.WriteAttributes
                    | PipeAccessRights.ReadPermissions
                    | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
        }

        return security;
    }
}
