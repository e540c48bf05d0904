using SELNOLIA.Core.Accounting;
using Xunit;

namespace Selnolia.Tests.Core;

public class SalesReadTests
{
    [Theory]
    [InlineData("Search", "", 1, 100, null, true)]
    [InlineData("Detail", "", 1, 50, 12L, true)]
    [InlineData("Search", "", 1, 201, null, false)]
    [InlineData("Search", "", 1, 100, 12L, false)]
    [InlineData("Detail", "ana", 1, 50, 12L, false)]
    [InlineData("Detail", "", 1, 50, null, false)]
    [InlineData("Delete", "", 1, 50, null, false)]
    public void Query_validation(string kind, string filter, int page, int size, long? saleId, bool valid) =>
        Assert.Equal(valid, Record.Exception(new SalesReadQuery(kind, filter, page, size, saleId).Validate) is null);

    static SaleReadHeader Sale(long id) => new(id, null, "Contado", 3, "caja1", 1, DateTime.Today, 100m, 18m, 0m, 118m, "Completada");
    static SaleReadLine Line(long id) => new(id, 9, "Arroz", 1m, 100m, 0m, 18m, 118m);

    [Fact]
    public void Search_result_carries_headers_only_and_a_full_page_when_more_follow()
    {
        var query = new SalesReadQuery("Search", PageSize: 2);
        new SalesReadResult([Sale(1), Sale(2)], [], true).Validate(query);
        Assert.Throws<InvalidDataException>(() => new SalesReadResult([Sale(1)], [], true).Validate(query));
        Assert.Throws<InvalidDataException>(() => new SalesReadResult([Sale(1)], [Line(1)], false).Validate(query));
        Assert.Throws<InvalidDataException>(() => new SalesReadResult([Sale(1), Sale(1)], [], false).Validate(query));
    }

    [Fact]
    public void Detail_result_must_be_the_requested_sale()
    {
        var query = new SalesReadQuery("Detail", PageSize: 10, SaleId: 5);
        new SalesReadResult([Sale(5)], [Line(1), Line(2)], false).Validate(query);
        Assert.Throws<InvalidDataException>(() => new SalesReadResult([Sale(6)], [Line(1)], false).Validate(query));
    }
}
