/*
 * A paged listing that went past its page or item limit, carrying the pages and items read so far.
 */
namespace HiVault.Api.Client.Exceptions;

public sealed class HiVaultPaginationLimitException(int pagesRead, int itemsRead)
    : HiVaultException($"hiVault API listing passed the page or item limit after {pagesRead} pages and {itemsRead} items.")
{
    public int PagesRead { get; } = pagesRead;
    public int ItemsRead { get; } = itemsRead;
}
