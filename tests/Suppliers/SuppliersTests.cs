/*
 * Exercises ManufacturerRepository against the test database, building each repository from the Db
 * and Config that the DbTest base supplies. The first test takes a manufacturer through create,
 * read, update and delete. It shows that deletion is soft: the rows stay in the table, but the
 * repository's reads stop returning them. The second test pins down how SearchAsync matches text,
 * filters by country code and pages. A deleted manufacturer is left out of every search result.
 */
using TorroZo.Common.Platform.Biz.Suppliers;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Biz.Suppliers;

namespace TorroZo.Data.Platform.Tests.Suppliers;

public class ManufacturerRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_lists_updates_and_soft_deletes_manufacturers()
    {
        var repository = new ManufacturerRepository(Db, Config);
        var zenith = await repository.CreateAsync(new Manufacturer { Name = "Zenith", Status = EntityStatus.Pending });
        var acme = await repository.CreateAsync(new Manufacturer { Name = "Acme" });

        // Creating sets the status to Active even though Pending was passed in.
        Assert.Equal(EntityStatus.Active, (await repository.GetByIdAsync(zenith.Id))!.Status);
        // The listing is ordered by name, so Acme comes before Zenith although Acme was created
        // second.
        Assert.Equal(new[] { "Acme", "Zenith" }, (await repository.GetManufacturersAsync()).Select(m => m.Name));

        acme.FullName = "Acme Corporation";
        await repository.UpdateAsync(acme);
        Assert.Equal("Acme Corporation", (await repository.GetByIdAsync(acme.Id))!.FullName);

        Assert.True(await repository.DeleteAsync(zenith.Id));
        // Deleting the same id a second time reports false.
        Assert.False(await repository.DeleteAsync(zenith.Id));
        Assert.Null(await repository.GetByIdAsync(zenith.Id));
        Assert.Equal("Acme", Assert.Single(await repository.GetManufacturersAsync()).Name);
        // Both rows are still in the table, so deleting Zenith only hid it from the repository's
        // reads.
        Assert.Equal(2, await Db.Manufacturers.CountAsync());
    }

    [Fact]
    public async Task Searches_active_names_and_descriptions_as_written_by_country_a_page_at_a_time()
    {
        var repository = new ManufacturerRepository(Db, Config);
        // One Country object is shared by three manufacturers, the deleted Atala among them.
        var italy = new Country { Name = "Italy", TwoLetterIsoCode = "IT" };
        await repository.CreateAsync(new Manufacturer { Name = "Bianchi", FullName = "Bianchi Bikes", OriginCountry = italy });
        await repository.CreateAsync(new Manufacturer { Name = "Alpha", FullName = "Alpha Works", Description = "Road bikes", OriginCountry = italy });
        await repository.CreateAsync(new Manufacturer { Name = "Cube", FullName = "Cube Bikes", OriginCountry = new Country { TwoLetterIsoCode = "DE" } });
        await repository.CreateAsync(new Manufacturer { Name = "Dorel", FullName = "Dorel Industries" });
        var gone = await repository.CreateAsync(new Manufacturer { Name = "Atala", FullName = "Atala Bikes", OriginCountry = italy });
        await repository.DeleteAsync(gone.Id);

        // Text search is case-sensitive: "Bikes" matches the FullName of Bianchi and of Cube.
        // Alpha's "Road bikes" and the deleted Atala are not returned.
        Assert.Equal(new[] { "Bianchi", "Cube" }, (await repository.SearchAsync("Bikes")).Select(m => m.Name));
        // Lowercase "bikes" finds only Alpha, through its Description.
        Assert.Equal(new[] { "Alpha" }, (await repository.SearchAsync("bikes")).Select(m => m.Name));
        Assert.Equal(new[] { "Alpha", "Bianchi" }, (await repository.SearchAsync(countryCode: "IT")).Select(m => m.Name));
        // Of the two live Italian manufacturers, Alpha and Bianchi in name order, skipping one and
        // taking one leaves Bianchi.
        Assert.Equal(new[] { "Bianchi" }, (await repository.SearchAsync(countryCode: "IT", skip: 1, limit: 1)).Select(m => m.Name));
        // Text and country filters combine, so Cube drops out as German.
        Assert.Equal(new[] { "Bianchi" }, (await repository.SearchAsync("Bikes", "IT")).Select(m => m.Name));
    }
}
