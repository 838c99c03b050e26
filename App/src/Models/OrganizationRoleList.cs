/*
 * Immutable records listing an organization's roles, each with name, description, scopes and
 * all-stores flag.
 */
using System.Collections.Generic;

namespace App.Models
{
    public record OrganizationRoleList
    (
        List<OrganizationRole> Roles
    );

    public record OrganizationRole
    (
        string RoleName,
        string RoleDescription,
        List<string> Scopes,
        bool IsAllStoresAvailable
    );
}
