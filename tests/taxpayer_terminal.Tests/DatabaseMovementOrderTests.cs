/*
 * Checks movement orders, product lines moved between two of the seller's sale points. It covers
 * saving through SaveFullMovementOrder within the monthly quota, the refusals, paging, search and
 * export by role, print reservation and cancellation, and the MoveOrderViewModel opened on a
 * cancelled order. Each test signs in the role it needs before saving. Order builds a two-line
 * order of 10 and 2, 12 in all, from the From point to the To point of the tuple.
 */
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>Movement orders within the monthly quota, their list, print reservation
    /// and cancellation.</summary>
    [Collection("Database")]
    public class DatabaseMovementOrderTests
    {
        private readonly DatabaseService _db = new();

        /// <summary>
        /// The car argument sets CarNo, which the list search and the monthly car count read. Each
        /// order therefore exports two line rows.
        /// </summary>
        private static MovementOrder Order((int Seller, int Admin, int Issuer, int From, int To) s, string car = "12345") => new()
        {
            SellerId = s.Seller, FromSailpointId = s.From, ToSailpointId = s.To, CarNo = car, TrailerNo = "T-9", OrderNote = "تحويل",
            Lines = new() { new MovementOrderLine { ProductId = Db.Sugar, Quantity = 10 }, new MovementOrderLine { ProductId = Db.AcService, Quantity = 2 } }
        };

        [Fact]
        public void Orders_are_saved_with_their_lines_until_the_monthly_quota_is_used()
        {
            // moveQuota: 2 lets two orders through and refuses the third.
            var s = Db.NewSeller(moveQuota: 2);
            Db.SignIn(s.Admin, s.Seller, "seller_admin");

            Assert.True(_db.CanSellerIssueMoveOrder(s.Seller));
            var first = _db.SaveFullMovementOrder(Order(s));
            var second = _db.SaveFullMovementOrder(Order(s));
            var third = _db.SaveFullMovementOrder(Order(s));

            Assert.True(first.Success && second.Success);
            // Going over the quota gives a result, not an exception: Success false and OrderId 0,
            // with a message naming used and total as "2 من 2".
            Assert.Equal((false, 0), (third.Success, third.OrderId));
            Assert.Contains("2 من 2", third.Message);
            // Consumed counts the saved orders, 2 of 2.
            Assert.Equal((2, 2), (_db.GetMovementOrderQuota(s.Seller).MonthlyQuota, _db.GetMovementOrderQuota(s.Seller).Consumed));
            // Ordering by quantity, descending, makes the comparison independent of query order.
            Assert.Equal(new[] { ("سكر", "كرتونة", 10m), ("صيانة مكيف", "قطعة", 2m) },
                _db.GetMovementOrderLines(first.OrderId).Select(l => (l.ProductName, l.UnitName, l.Quantity)).OrderByDescending(l => l.Quantity));
        }

        [Fact]
        public void Orders_are_refused_without_permission_lines_or_the_sellers_own_sale_points()
        {
            var s = Db.NewSeller();
            Db.SignIn(s.Admin, s.Seller, "seller_admin");
            var noLines = Order(s);
            noLines.Lines.Clear();
            var foreignPoint = Order(s);
            foreignPoint.ToSailpointId = Db.Shop;
            var otherSeller = Order(s);
            // CanSellerIssueMoveOrder(2) is false, so seller 2 has no move-order permission.
            otherSeller.SellerId = 2;

            Assert.False(_db.CanSellerIssueMoveOrder(2));
            // An empty line list throws ArgumentException. A destination point that is not this
            // seller's, or another seller id, throws InvalidOperationException.
            Assert.Throws<ArgumentException>(() => _db.SaveFullMovementOrder(noLines));
            Assert.Throws<InvalidOperationException>(() => _db.SaveFullMovementOrder(foreignPoint));
            Assert.Throws<InvalidOperationException>(() => _db.SaveFullMovementOrder(otherSeller));
            // None of the refusals uses up quota.
            Assert.Equal(0, _db.GetMovementOrderQuota(s.Seller).Consumed);
        }

        [Fact]
        public void Order_list_pages_searches_and_exports_lines_for_the_admin_and_the_issuer()
        {
            var s = Db.NewSeller();
            Db.SignIn(s.Issuer, s.Seller, "invoice_issuer");
            int mine = _db.SaveFullMovementOrder(Order(s, "111")).OrderId;
            Db.SignIn(s.Admin, s.Seller, "seller_admin");
            int admins = _db.SaveFullMovementOrder(Order(s, "222")).OrderId;
            string seller = s.Seller.ToString();

            // With page size 1, page 1 holds the newer order, the admin's, and page 2 holds the
            // issuer's.
            var page1 = Assert.Single(_db.GetPagedMovementOrders(s.Seller, 1, 1, null));
            var page2 = Assert.Single(_db.GetPagedMovementOrders(s.Seller, 2, 1, null));
            // The count searches the same fields as the page, the origin sale point among them.
            Assert.Equal((2, 1, 2), (_db.GetOrdersCount(seller), _db.GetOrdersCount(seller, "111"), _db.GetOrdersCount(seller, " مقر ")));
            Assert.Equal((admins, mine), (page1.Id, page2.Id));
            // LineCount 2 and TotalQuantity 10 + 2 = 12 come from Order's two lines.
            Assert.Equal(("مقر", "فرع", "ساري", 2, 12m), (page1.FromSailpointName, page1.ToSailpointName, page1.StatusAr, page1.LineCount, page1.TotalQuantity));
            Assert.Equal(mine, Assert.Single(_db.GetAllMovementOrders(s.Seller, "111")).Id);
            // The admin exports the lines of both orders, 2 + 2 = 4. The issuer below gets only
            // the 2 lines of their own order.
            Assert.Equal(4, _db.GetMovementOrderExportLines(s.Seller, new List<int> { mine, admins }).Count);
            var movements = Assert.Single(_db.GetMonthlyGoodsMovements(seller, "seller_admin"));
            // The month shows 2 orders, 1 destination point and 2 distinct cars, 111 and 222.
            Assert.Equal((2, 1, 2), (movements.MovOrdCount, movements.ToSailpotinCount, movements.CarCount));

            Db.SignIn(s.Issuer, s.Seller, "invoice_issuer");
            // Signed in as the issuer, both the list and the count show only the issuer's own
            // order.
            Assert.Equal(mine, Assert.Single(_db.GetPagedMovementOrders(s.Seller, 1, 10, "")).Id);
            Assert.Equal(1, _db.GetOrdersCount(seller));
            Assert.Equal(2, _db.GetMovementOrderExportLines(s.Seller, new List<int> { mine, admins }).Count);
        }

        [Fact]
        public async Task Order_is_printed_once_under_a_reservation_and_cancelled_once()
        {
            var s = Db.NewSeller();
            Db.SignIn(s.Admin, s.Seller, "seller_admin");
            int id = _db.SaveFullMovementOrder(Order(s)).OrderId;

            // The reservation is exclusive: a second try fails while the first holds it, and
            // cancelling is refused meanwhile.
            Assert.True(_db.TryReserveMovementOrderPrint(id, s.Seller));
            Assert.False(_db.TryReserveMovementOrderPrint(id, s.Seller));
            Assert.False(await _db.CancelMovementOrderAsync(id, s.Seller));
            var print = _db.GetMovementOrderForPrint(id);
            // Releasing without completing leaves the copy count at 0, so the order can be
            // reserved again.
            Assert.True(_db.ReleaseMovementOrderPrint(id, s.Seller));
            Assert.Equal(0, _db.GetMovementOrderPrintCopy(id, s.Seller));
            // Completing a reservation raises the copy count to 1. After that no further
            // reservation succeeds, but the order can be cancelled once.
            Assert.True(_db.TryReserveMovementOrderPrint(id, s.Seller) && _db.CompleteMovementOrderPrint(id, s.Seller));

            Assert.Equal((12m, "مقر", "فرع", "كسلا", "بائع اختبار", 2), (print.TotalOrderQty, print.FromSalepointName, print.ToSailpointName, print.CityName, print.SellerName, print.Items.Count));
            Assert.Equal(1, _db.GetMovementOrderPrintCopy(id, s.Seller));
            Assert.False(_db.TryReserveMovementOrderPrint(id, s.Seller));
            Assert.True(await _db.CancelMovementOrderAsync(id, s.Seller));
            Assert.False(await _db.CancelMovementOrderAsync(id, s.Seller));
            Assert.Equal("CANCELLED", Db.Text("SELECT status FROM tel_movement_order WHERE id = :p0", id));

            // A cancelled order that was never printed opens without its print button.
            int unprinted = _db.SaveFullMovementOrder(Order(s, "333")).OrderId;
            Assert.True(await _db.CancelMovementOrderAsync(unprinted, s.Seller));
            var opened = new MoveOrderViewModel(UserSession.CurrentUser, _db.GetPagedMovementOrders(s.Seller, 1, 10, "333").Single());
            // The view model loads its lines asynchronously. The loop polls up to 500 times every
            // 10 ms, about five seconds, until both lines are in and IsBusy is false.
            for (int wait = 0; wait < 500 && (opened.OrderLines.Count < 2 || opened.IsBusy); wait++) await Task.Delay(10);
            Assert.Equal((2, "CANCELLED", false), (opened.OrderLines.Count, opened.CurrentOrderStatus, opened.IsPrintButtonVisible));
        }
    }
}
