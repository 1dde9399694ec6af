/*
 * Tests the core helpers without a web host. They check the formats of generated correlation and
 * session ids, which tenant ids are accepted, the order in which user, email and tenant values are
 * read from claims, soft delete and restore on BaseEntity, and how PagedResponse and PagedResult
 * derive their page counts.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Ease.Framework.Core.DTOs;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Models;
using Ease.Framework.Core.Utils;

namespace Ease.Framework.Core.Tests;

public class CoreModelTests
{
    /// <summary>
    /// An empty subclass, so only BaseEntity's own members are exercised.
    /// </summary>
    private class Item : BaseEntity
    {
    }

    [Fact]
    public void Correlation_and_session_ids_have_their_shapes()
    {
        var correlationId = CorrelationIdGenerator.Generate();
        var child = CorrelationIdGenerator.GenerateChild(correlationId);

        Assert.Matches(new Regex("^corr-[0-9]+-[0-9a-f]{8}$"), correlationId);
        // The child id is the parent id plus a hyphen and eight hex digits. The doubled braces in
        // the interpolated string give a literal {8}.
        Assert.Matches(new Regex($"^{correlationId}-[0-9a-f]{{8}}$"), child);
        Assert.True(CorrelationIdGenerator.IsValid(child));
        Assert.False(CorrelationIdGenerator.IsValid("req-1"));
        // An id without the corr- format and a whitespace-only string are both rejected.
        Assert.False(CorrelationIdGenerator.IsValid(" "));
        Assert.Matches(new Regex("^session-[0-9]+-[0-9a-f]{32}$"), SessionIdGenerator.Generate());
    }

    [Theory]
    [InlineData("acme-01", true)]
    [InlineData("acme_01", false)]
    [InlineData("acme.io", false)]
    [InlineData("", false)]
    public void TenantResolver_accepts_letters_digits_and_hyphens(string tenantId, bool valid)
    {
        Assert.Equal(valid, TenantResolver.IsValid(tenantId));
    }

    [Fact]
    public void UserResolver_takes_claims_in_order()
    {
        var nameIdentifier = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
        // One principal holds every candidate claim, and the two smaller ones drop the claims that
        // win, so the priority can be checked. For the user id, sub beats user_id, which beats the
        // name identifier. For the email, the ClaimTypes.Email type beats the plain email claim.
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(nameIdentifier, "nid"), new Claim("user_id", "uid"), new Claim("sub", "sub-1"),
            new Claim("email", "plain@x.io"), new Claim(ClaimTypes.Email, "ws@x.io"), new Claim("tenant_id", "acme")
        }));
        var withoutSub = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(nameIdentifier, "nid"), new Claim("user_id", "uid") }));
        var onlyNameIdentifier = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(nameIdentifier, "nid"), new Claim("email", "plain@x.io") }));

        Assert.Equal("sub-1", UserResolver.GetUserIdFromClaims(user));
        Assert.Equal("uid", UserResolver.GetUserIdFromClaims(withoutSub));
        Assert.Equal("nid", UserResolver.GetUserIdFromClaims(onlyNameIdentifier));
        Assert.Equal("ws@x.io", UserResolver.GetUserEmailFromClaims(user));
        Assert.Equal("plain@x.io", UserResolver.GetUserEmailFromClaims(onlyNameIdentifier));
        Assert.Equal("acme", TenantResolver.GetTenantIdFromClaims(user));
        // A null principal gives null rather than throwing.
        Assert.Null(UserResolver.GetUserIdFromClaims(null));
    }

    [Fact]
    public void BaseEntity_soft_deletes_and_restores()
    {
        var item = new Item();

        item.SoftDelete("alice");
        Assert.True(item.IsDeleted);
        Assert.NotNull(item.DeletedAt);
        Assert.Equal("alice", item.UpdatedBy);

        item.Restore("bob");
        Assert.False(item.IsDeleted);
        Assert.Null(item.DeletedAt);
        Assert.Equal("bob", item.UpdatedBy);
    }

    /// <summary>
    /// Worked rows: 45 items at 20 per page make 3 pages (2.25 rounded up), and page 1 has a next
    /// page but no previous one. 40 items make exactly 2 pages, and page 2 is the last. 0 items
    /// make 0 pages with neither neighbour.
    /// </summary>
    [Theory]
    [InlineData(45, 20, 1, 3, false, true)]
    [InlineData(40, 20, 2, 2, true, false)]
    [InlineData(0, 20, 1, 0, false, false)]
    public void Page_counts_round_up(int total, int pageSize, int page, int pages, bool hasPrevious, bool hasNext)
    {
        var response = PagedResponse<int>.Create(new List<int> { 1 }, page, pageSize, total, "corr-1");
        // PagedResult is built from the same numbers, so both classes must derive the same counts.
        var result = new PagedResult<int> { Items = new[] { 1 }, TotalCount = total, Page = page, PageSize = pageSize };

        var pagination = response.Meta.Pagination!;
        Assert.True(response.Success);
        Assert.Equal("corr-1", response.Meta.CorrelationId);
        Assert.Equal((pages, hasPrevious, hasNext), (pagination.TotalPages, pagination.HasPreviousPage, pagination.HasNextPage));
        Assert.Equal((pages, hasPrevious, hasNext), (result.TotalPages, result.HasPreviousPage, result.HasNextPage));
    }
}
