/*
 * Tests the product category repository: a create, read, update and delete cycle, malformed string
 * ids, and that paging and name search agree with the count. Categories are listed in insertion
 * order. The Directory categories inserted beside them must not be listed or counted.
 */
using TorroZo.Biz.Categories;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Biz.Categories;

namespace TorroZo.Data.Platform.Tests.Categories;

public class CategoryRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_reads_updates_and_deletes_a_category()
    {
        var repository = new CategoryRepository(Db, Config);
        var category = await repository.CreateAsync(new Category { Name = "Garden" });

        Assert.Equal("Garden", (await repository.GetByIdAsync(category.Id.ToString())).Name);
        category.Name = "Garden tools";
        Assert.True(await repository.UpdateAsync(category));
        Assert.Equal("Garden tools", (await repository.GetByIdAsync(category.Id.ToString())).Name);
        Assert.True(await repository.DeleteAsync(category.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(category.Id.ToString()));
        // A malformed id gives null and false rather than an exception.
        Assert.Null(await repository.GetByIdAsync("not-an-id"));
        Assert.False(await repository.DeleteAsync("not-an-id"));
    }

    [Fact]
    public async Task Pages_and_search_agree_with_the_count()
    {
        var repository = new CategoryRepository(Db, Config);
        foreach (var name in new[] { "Toys", "Board games", "Video Games", "Books", "Garden games" })
            await repository.CreateAsync(new Category { Name = name });
        // A merchant's category tree (Directory) is kept apart from the product categories.
        await Db.GetQuery<Category<CategoryData>>().InsertAsync(new Category<CategoryData> { Purpose = "menu" });

        // Insertion order is Toys, Board games, Video Games, Books, Garden games. Page 2 of size 3
        // therefore holds Books and Garden games.
        Assert.Equal(new[] { "Books", "Garden games" }, (await repository.ListAsync(2, 3)).Select(c => c.Name));
        // A search of only whitespace applies no filter. The count is 5, without the Directory
        // category.
        Assert.Equal(5, await repository.CountAsync("  "));
        // "GAMES" matches Board games, Video Games and Garden games without regard to case. Page 2
        // of size 2 holds only Garden games.
        Assert.Equal(new[] { "Garden games" }, (await repository.ListAsync(2, 2, "GAMES")).Select(c => c.Name));
        Assert.Equal(3, await repository.CountAsync("GAMES"));
    }
}
