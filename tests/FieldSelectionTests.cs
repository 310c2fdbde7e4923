/*
 * Checks the fields a TeamRoleQueryParameters field list selects, matched against the names of
 * TeamRoleDC's fields. Named fields are selected and an empty list selects none. "all" selects
 * ordinary fields but not those that must be named explicitly, which IsSpecificSelected reports.
 */
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The query services fill only the data-contract fields that the request's field list names (by their DataMember names).
    /// </summary>
    public class FieldSelectionTests
    {
        [Fact]
        public void TheNamedFieldsAreSelected()
        {
            var role = new TeamRoleDC();
            var selector = new TeamRoleQueryParameters("id,name");
            // Fields are named by lambdas over an instance, so the check is resolved from the
            // property, not from a string.
            Assert.True(selector.IsSelected(() => role.Id));
            Assert.True(selector.IsSelected(() => role.Name));
            Assert.False(selector.IsSelected(() => role.Description));
            Assert.False(new TeamRoleQueryParameters("").IsSelected(() => role.Name));
        }

        [Fact]
        public void AllSelectsEveryFieldButThoseThatMustBeNamed()
        {
            var role = new TeamRoleDC();
            Assert.True(new TeamRoleQueryParameters("all").IsSelected(() => role.Description));
            // Under "all", MemberNames is still not specifically selected; it is included only
            // when named, as on the next line.
            Assert.False(new TeamRoleQueryParameters("all").IsSpecificSelected(() => role.MemberNames));
            Assert.True(new TeamRoleQueryParameters("name,memberNames").IsSpecificSelected(() => role.MemberNames));
        }
    }
}
