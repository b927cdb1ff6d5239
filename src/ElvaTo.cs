/*
 * Loads per-client promotional actions (item discounts, receipt discounts, item bonuses and
 * receipt bonuses) from a local database table and applies them to a receipt on top of the
 * standard discount engine. The data is stored as UTF-8 JSON and cached in the receipt
 * environment. Each public calculation first runs a separate inner StdDiscount instance, then
 * takes every active receipt item through conditionalParser to pick matching action values, and
 * writes amounts and the keys of the actions that took effect back onto the item and the receipt.
 * Actions tied to a coupon are checked and accepted through ICouponServiceGateway. Accepted
 * coupons are remembered per receipt so that ReceiptCanceled can cancel them. Both calculations
 * run under discountGuard and clear the parser and absolute-sum item lists in a finally block.
 */
using System;
using System.Linq;
using System.Text;

namespace ElvaTo
{
    /// <summary>
    /// Inherits StdDiscount and also owns a separate StdDiscount instance, so base members (parser,
    /// guard, rounding, auto discount) act on this object while the inner instance produces the
    /// standard result first.
    /// </summary>
    public class ElvaTo : Phoenix.OS.CashDesk.Discount.StdDiscount
    {
        /// <summary>
        /// Inner engine run at the start of CalcBonus and CalcDiscount; its BlockCalcAutoDiscount
        /// flag is toggled around each CalcDiscount call.
        /// </summary>
        private Phoenix.OS.CashDesk.Discount.StdDiscount stdDiscount;
        /// <summary>
        /// Connection cache filled on first access by the DataBase property and kept for the life
        /// of the instance.
        /// </summary>
        private Phoenix.OS.DataProviders.IMPDataBase localDB;
        public ElvaTo()
        {
            // The inner instance starts with auto discount blocked; auto discounts are applied
            // through base.CalcAutoDiscount on this object instead.
            stdDiscount = new Phoenix.OS.CashDesk.Discount.StdDiscount();
            stdDiscount.BlockCalcAutoDiscount = true;
            // The query is built once; GetReceiptDiscValues only sets the client parameter before
            // each lookup.
            GetActionsDataQuery = CreateGetActionsDataQuery();
        }
        public override string DiscountName { get { return "ElvaTo"; } }
        /// <summary>
        /// Cancels every coupon accepted while this receipt was calculated, using the transaction
        /// id stored by ApplyCoupon. Only coupons whose cancellation succeeded are removed from the
        /// dictionary, so failed ones stay recorded on the receipt.
        /// </summary>
        public override void ReceiptCanceled(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            if (receipt.ReceiptEnvironment.ContainsKey(Consts.ReceiptEnvironments.ActionsCoupons))
            {
                var actCoupons = (System.Collections.Generic.Dictionary<Phoenix.OS.Globals.Entities.Coupon, Guid>)receipt.ReceiptEnvironment[Consts.ReceiptEnvironments.ActionsCoupons];
                // ToArray takes a snapshot because entries are removed from the same dictionary
                // inside the loop, and changing a Dictionary while enumerating it throws
                // InvalidOperationException.
                foreach (var acceptedCoupon in actCoupons.ToArray())
                    if (this.CancelCoupon(receipt, acceptedCoupon.Key, acceptedCoupon.Value))
                        actCoupons.Remove(acceptedCoupon.Key);
            }
        }
        /// <summary>
        /// Computes bonuses. The inner standard bonus runs first. Then, for each active item,
        /// item-level bonuses are applied and receipt-level bonuses are applied after them, so the
        /// receipt step can compare against or add to the BonusSum the item step has just set.
        /// </summary>
        public override void CalcBonus(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            lock (this.discountGuard)
            {
                // Called outside the try, so standard bonuses are applied even when the client has
                // no action data and the method returns early.
                stdDiscount.CalcBonus(receipt);
                try
                {
                    var actionsData = this.GetReceiptDiscValues(receipt);
                    // Null when no row exists for the client, the data column is null, or the
                    // stored text is blank; the standard bonus result is then left as it is.
                    if (actionsData == null)
                    {
                        return;
                    }
                    // Set counters and temporary dictionaries are rebuilt on every run so counts
                    // from an earlier calculation of the same receipt do not carry over into
                    // condition checks.
                    receipt.ResetBonusArticleSetCount();
                    this.itemsForAbsBonus.Clear();
                    receipt.ReceiptBonusActive = false;
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.BonusArtSetCounts] = new System.Collections.Generic.Dictionary<int, decimal>();
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.BonusArtSetGroupCounts] = new System.Collections.Generic.Dictionary<int, decimal>();
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.BonusArtSetRest] = new System.Collections.Generic.Dictionary<string, decimal>();
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceiptSchemeForReceiptPositionCondition] = null;
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceiptSchemeForReceiptOfferPositionCondition] = null;
                    // The random-condition number goes into the persistent environment only once
                    // per receipt, so recalculations see the same value; the instance counter
                    // increases across receipts.
                    if (!receipt.ReceiptEnvironment.ContainsKey(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomCondition))
                    {
                        receipt.ReceiptEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomCondition] = ++this.receipNumberForRandomCondition;
                    }
                    // The client-specific counter advances only when a client card is attached,
                    // and only the first time for this receipt.
                    if ((receipt.ReceiptDiscount != null) && (receipt.ReceiptDiscount.Client != null) && !receipt.ReceiptEnvironment.ContainsKey(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomClientCondition))
                    {
                        receipt.ReceiptEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomClientCondition] = ++this.receipNumberForRandomClientCondition;
                    }
                    foreach (var receiptItem in receipt.ReceiptItems)
                    {
                        // Cancelled lines and addition lines get no action bonus at all, not even
                        // a reset of their stored keys.
                        if (!receiptItem.IsCancel && !receiptItem.IsAddition)
                        {
                            this.CalcBonus(receipt, receiptItem, actionsData.bonus);
                            this.CalcReceiptBonus(receipt, receiptItem, actionsData.bonus);
                        }
                    }
                    // Runs while itemsForAbsBonus still holds the items gathered by Newsum receipt
                    // bonuses, before the finally block clears the list.
                    base.CalcAfterReceiptBonus(receipt);
                }
                finally
                {
                    // Runs on early return and on exceptions too, so parser state never leaks into
                    // the next calculation.
                    conditionalParser.Clear();
                    this.itemsForAbsBonus.Clear();
                }
            }
        }
        /// <summary>
        /// Computes discounts. Action offers are recalculated only before any payment exists and
        /// only for top-level receipts; in every path, auto discounts are applied afterwards
        /// through the base class.
        /// </summary>
        public override void CalcDiscount(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, bool isPaymentMode)
        {
            lock (this.discountGuard)
            {
                // The flag is blocked for the inner call and released afterwards, so the inner
                // engine does not apply auto discounts itself.
                this.stdDiscount.BlockCalcAutoDiscount = true;
                this.stdDiscount.CalcDiscount(receipt, isPaymentMode);
                this.stdDiscount.BlockCalcAutoDiscount = false;
                // Once a payment has been added, or for a nested receipt, the action amounts
                // already on the items are kept and only auto discounts are reapplied.
                if ((receipt.Payments.Length > 0) || receipt.IsNestedReceipt)
                {
                    // In payment mode with nested receipts, each nested receipt gets auto
                    // discounts for the current payment type; otherwise the receipt itself is
                    // handled with the Total payment type.
                    if (receipt.IsPaymentMode && receipt.HasNestedReceipts)
                    {
                        foreach (var rcp in receipt.NestedReceipts)
                        {
                            base.CalcAutoDiscount(rcp, receipt.CurrentPaymentType);
                        }
                    }
                    else
                    {
                        base.CalcAutoDiscount(receipt, Phoenix.OS.Globals.CashDesk.CashDeskPaymentType.Total);
                    }
                    return;
                }
                try
                {
                    var actionsData = this.GetReceiptDiscValues(receipt);
                    // Without action data the method still applies auto discounts, using the same
                    // branching as the normal path, before it returns.
                    if (actionsData == null)
                    {
                        if (receipt.IsPaymentMode && receipt.HasNestedReceipts)
                        {
                            foreach (var rcp in receipt.NestedReceipts)
                            {
                                base.CalcAutoDiscount(rcp, receipt.CurrentPaymentType);
                            }
                        }
                        else
                        {
                            base.CalcAutoDiscount(receipt, Phoenix.OS.Globals.CashDesk.CashDeskPaymentType.Total);
                        }
                        return;
                    }
                    // Resets set counters and temporary dictionaries for the discount side, just
                    // as CalcBonus does for bonuses.
                    receipt.ResetArticleSetCount();
                    this.itemsForAbsDiscount.Clear();
                    receipt.ReceiptDiscountActive = false;
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ArtSetCounts] = new System.Collections.Generic.Dictionary<int, decimal>();
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ArtSetGroupCounts] = new System.Collections.Generic.Dictionary<int, decimal>();
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ArtSetRest] = new System.Collections.Generic.Dictionary<string, decimal>();
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceiptSchemeForReceiptPositionCondition] = null;
                    receipt.ReceiptTmpEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceiptSchemeForReceiptOfferPositionCondition] = null;
                    if (!receipt.ReceiptEnvironment.ContainsKey(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomCondition))
                    {
                        receipt.ReceiptEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomCondition] = ++this.receipNumberForRandomCondition;
                    }
                    if ((receipt.ReceiptDiscount != null) && (receipt.ReceiptDiscount.Client != null) && !receipt.ReceiptEnvironment.ContainsKey(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomClientCondition))
                    {
                        receipt.ReceiptEnvironment[Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.ReceipNumberForRandomClientCondition] = ++this.receipNumberForRandomClientCondition;
                    }
                    // Both receipt-level key strings are emptied. CalcReceiptDiscount and
                    // CalcReceiptBonus start from the stored value and append to it, so without
                    // this reset keys from a previous calculation would pile up.
                    receipt.SalesExtData[Consts.SalesExtKeys.ActionDiscountKeys] = string.Empty;
                    receipt.SalesExtData[Consts.SalesExtKeys.ActionBonusKeys] = string.Empty;
                    foreach (var receiptItem in receipt.ReceiptItems)
                    {
                        // Cleared for each item; CalcOffer raises it when an action changes the
                        // item's price level.
                        this.isPriceLevelChanged = false;
                        if (!receiptItem.IsCancel && !receiptItem.IsAddition)
                        {
                            this.CalcOffer(receipt, receiptItem, actionsData.discount);

                            // A cash profile parameter decides whether receipt-level discounts are
                            // computed at all; when it is off, any earlier receipt discount on the
                            // item is zeroed.
                            if (receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_RECEIPT_ROUND_IS_ADDITIONAL_PARAMETER_NAME])
                                this.CalcReceiptDiscount(receipt, receiptItem, actionsData.discount);
                            else receiptItem.ReceiptDiscountSum = new Phoenix.Globals.Units.Money(0);
                        }
                    }
                    // Runs with itemsForAbsDiscount still filled by Newsum receipt discounts; auto
                    // discounts are applied only after this step.
                    base.CalcAfterReceiptDiscount(receipt);
                    if (receipt.IsPaymentMode && receipt.HasNestedReceipts)
                    {
                        foreach (var rcp in receipt.NestedReceipts)
                        {
                            base.CalcAutoDiscount(rcp, receipt.CurrentPaymentType);
                        }
                    }
                    else
                    {
                        base.CalcAutoDiscount(receipt, Phoenix.OS.Globals.CashDesk.CashDeskPaymentType.Total);
                    }
                }
                finally
                {
                    this.itemsForAbsDiscount.Clear();
                    conditionalParser.Clear();
                }
            }
        }
        /// <summary>
        /// Applies item-level bonuses, meaning those whose art or grp list matches the item. For a
        /// receipt without a client card, it only removes the item's bonus keys and leaves the
        /// amounts alone. Amounts go through SetBonusSum, which either adds them up or keeps the
        /// largest, depending on the profile parameter.
        /// </summary>
        private void CalcBonus(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, Bonus[] bonuses)
        {
            // True: every matching bonus is added and all their keys are listed. False: only a
            // bonus larger than the current BonusSum replaces it, and only its key is kept.
            var isAdditional = receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_IS_ADDITIONAL_PARAMETER_NAME];
            var bonusKeys = string.Empty;
            if ((receipt.ReceiptDiscount == null) || (receipt.ReceiptDiscount.Client == null))
            {
                receiptItem.SalesExtData.Remove(Consts.SalesExtKeys.ActionItemBonusKeys);
            }
            else
            {
                foreach (Bonus bonus in bonuses)
                {
                    try
                    {
                        // Receipt-level bonuses have empty art and grp lists, so
                        // ContainsReceiptItem returns false for them and they are skipped here.
                        if (!this.ContainsReceiptItem(bonus.art, bonus.grp, receiptItem))
                        {
                            continue;
                        }
                        // Null when the condition fails or an attached coupon is rejected; a
                        // coupon is accepted online only after the condition has passed.
                        Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue discValue = this.GetBonusValue(bonus.discValues, receipt, receiptItem, true, bonus.coupon);
                        if (discValue == null)
                        {
                            continue;
                        }
                        bool successful = false;
                        switch (discValue.Type)
                        {
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Newsum:
                                {
                                    // Newsum: the bonus is the item cost minus the new cost that
                                    // GetNewCost derives from the value, the existing discount
                                    // total and ExtMinPrice.
                                    successful = this.SetBonusSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewCost(discValue, receiptItem, receiptItem.TotalDiscountSum, receiptItem.ExtMinPrice));
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Price:
                                {
                                    // Per-unit share of the existing discount, with a zero count
                                    // mapped to zero to avoid dividing by it. Example:
                                    // TotalDiscountSum 30 over Count 3 gives 10.
                                    var itemDiscSum = receiptItem.Count == 0 ? new Phoenix.Globals.Units.Money(0) : receiptItem.TotalDiscountSum / receiptItem.Count;
                                    if (discValue.IsArticleSet)
                                    {
                                        // Article set: only ArticleSetQuantity units get the new
                                        // price. Example: Price 100, new price 80, quantity 2
                                        // gives a bonus of 40, and BonusArticleSetCount becomes 2
                                        // if SetBonusSum accepts it.
                                        successful = this.SetBonusSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, (receiptItem.Price - this.GetNewPrice(discValue, receiptItem, itemDiscSum, receiptItem.ExtMinPrice)) * discValue.ArticleSetQuantity);
                                    }
                                    else
                                    {
                                        // Whole line: example Cost 300, new unit price 80, Count 3
                                        // gives 300 − 240 = 60.
                                        successful = this.SetBonusSum(receiptItem, isAdditional, null, receiptItem.Cost - (this.GetNewPrice(discValue, receiptItem, itemDiscSum, receiptItem.ExtMinPrice) * receiptItem.Count));
                                    }
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Percent:
                                {
                                    var itemDiscSum = receiptItem.Count == 0 ? new Phoenix.Globals.Units.Money(0) : receiptItem.TotalDiscountSum / receiptItem.Count;
                                    if (discValue.IsArticleSet)
                                    {
                                        successful = this.SetBonusSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, (receiptItem.Price - this.GetNewPrice(discValue, receiptItem, itemDiscSum, receiptItem.ExtMinPrice)) * discValue.ArticleSetQuantity);
                                    }
                                    else
                                    {
                                        successful = this.SetBonusSum(receiptItem, isAdditional, null, receiptItem.Cost - (this.GetNewPrice(discValue, receiptItem, itemDiscSum, receiptItem.ExtMinPrice) * receiptItem.Count));
                                    }
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Money:
                                {
                                    if (discValue.IsArticleSet)
                                    {
                                        // For Money sets, the amount comes from the whole cost;
                                        // only the stored set count differs from the non-set
                                        // branch.
                                        successful = this.SetBonusSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, receiptItem.Cost - this.GetNewCost(discValue, receiptItem, receiptItem.TotalDiscountSum, receiptItem.ExtMinPrice));
                                    }
                                    else
                                    {
                                        successful = this.SetBonusSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewCost(discValue, receiptItem, receiptItem.TotalDiscountSum, receiptItem.ExtMinPrice));
                                    }
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.PriceLevelAsSum:
                                {
                                    Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue discountValue;
                                    Phoenix.OS.CashDesk.CashDeskSys.Domain.Article.Package.PriceLevel priceLevel;
                                    // GetPrcLevelAsSumData supplies the value and price level to
                                    // price against. When it returns false, successful stays false
                                    // and no bonus or key is recorded.
                                    if (this.GetPrcLevelAsSumData(receiptItem, discValue.PrcLevel, out discountValue, out priceLevel))
                                    {
                                        // The price level's ExtMinPrice is used when present,
                                        // otherwise its MinPrice.
                                        var priceLevelMinPrice = priceLevel.ExtMinPrice ?? priceLevel.MinPrice;
                                        var itemDiscSum = receiptItem.Count == 0 ? new Phoenix.Globals.Units.Money(0) : receiptItem.TotalDiscountSum / receiptItem.Count;
                                        if (discValue.IsArticleSet)
                                        {
                                            successful = this.SetBonusSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, (receiptItem.Price - this.GetNewPrice(discountValue, receiptItem, itemDiscSum, priceLevelMinPrice)) * discValue.ArticleSetQuantity);
                                        }
                                        else
                                        {
                                            successful = this.SetBonusSum(receiptItem, isAdditional, null, receiptItem.Cost - (this.GetNewPrice(discountValue, receiptItem, itemDiscSum, priceLevelMinPrice) * receiptItem.Count));
                                        }
                                    }
                                    break;
                                }
                        }

                        // Keys are recorded only when SetBonusSum changed the amount. Additive
                        // mode appends each distinct non-blank key with commas, for example A, B,
                        // A gives "A,B". Exclusive mode keeps the key of the latest accepted
                        // bonus, and a blank key clears the string.
                        if (successful)
                        {
                            if (isAdditional)
                            {
                                if (!string.IsNullOrWhiteSpace(bonus.key) && (string.IsNullOrEmpty(bonusKeys) || Array.IndexOf(bonusKeys.Split(','), bonus.key) < 0))
                                {
                                    if (bonusKeys.Length > 0)
                                        bonusKeys += ",";
                                    bonusKeys += bonus.key;
                                }
                            }
                            else
                                bonusKeys = string.IsNullOrWhiteSpace(bonus.key) ? string.Empty : bonus.key;
                        }
                    }
                    catch (Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException e)
                    {
                        Phoenix.Globals.Log.Write(e, this);
                    }
                }
                // Written even when empty, so an item that matched nothing ends up with an empty
                // key string.
                receiptItem.SalesExtData[Consts.SalesExtKeys.ActionItemBonusKeys] = bonusKeys;
            }
        }
        /// <summary>
        /// Applies receipt-level bonuses (empty art and grp) to one item. The result either
        /// accumulates with the item's earlier receipt bonus or competes with its item-level
        /// BonusSum. Keys are merged into one string shared by the whole receipt.
        /// </summary>
        private void CalcReceiptBonus(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, Bonus[] bonuses)
        {
            var isAdditional = receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_IS_ADDITIONAL_PARAMETER_NAME];
            var bonusKeys = string.Empty;
            // Starts from the receipt-wide keys written while earlier items were processed, so
            // keys gather across the item loop.
            if (receipt.SalesExtData.ContainsKey(Consts.SalesExtKeys.ActionBonusKeys) && receipt.SalesExtData[Consts.SalesExtKeys.ActionBonusKeys] != null)
                bonusKeys = receipt.SalesExtData[Consts.SalesExtKeys.ActionBonusKeys];
            if ((receipt.ReceiptDiscount == null) || (receipt.ReceiptDiscount.Client == null))
            {
                // Without a client card, the receipt keys are removed and the item's
                // ReceiptBonusSum is left unchanged.
                receipt.SalesExtData.Remove(Consts.SalesExtKeys.ActionBonusKeys);
            }
            else
            {
                // The previous receipt bonus is kept as the starting value. In additive mode new
                // bonuses are added to it; in exclusive mode a new bonus must be at least this
                // large to replace it.
                var recptBonusSum = receiptItem.ReceiptBonusSum;
                receiptItem.ReceiptBonusSum = new Phoenix.Globals.Units.Money(0);

                foreach (var bonus in bonuses)
                {
                    try
                    {
                        if (!this.IsReceiptBonus(bonus)) continue;

                        var discValue = this.GetBonusValue(bonus.discValues, receipt, receiptItem, false, bonus.coupon);
                        if (discValue == null) continue;

                        var newBonus = new Phoenix.Globals.Units.Money(0);

                        // Marked active as soon as any receipt bonus condition passes, even if the
                        // computed amount turns out to be zero.
                        receipt.ReceiptBonusActive = true;

                        switch (discValue.Type)
                        {
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Newsum:
                                {
                                    // Newsum adds nothing here. The item is queued for
                                    // CalcAfterReceiptBonus, and the field keeps only the most
                                    // recent Newsum value.
                                    newBonus = new Phoenix.Globals.Units.Money(0);
                                    this.itemsForAbsBonus.Add(receiptItem);
                                    this.discValuesForAbsBonus = discValue;
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Price:
                                {
                                    var itemDiscSum = receiptItem.Count == 0 ? new Phoenix.Globals.Units.Money(0) : receiptItem.TotalDiscountSum / receiptItem.Count;
                                    newBonus = receiptItem.Cost - this.GetNewPrice(discValue, receiptItem, itemDiscSum, receiptItem.ExtMinPrice) * receiptItem.Count;
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Percent:
                                {
                                    var itemDiscSum = receiptItem.Count == 0 ? new Phoenix.Globals.Units.Money(0) : receiptItem.TotalDiscountSum / receiptItem.Count;
                                    newBonus = receiptItem.Cost - this.GetNewPrice(discValue, receiptItem, itemDiscSum, receiptItem.ExtMinPrice) * receiptItem.Count;
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Money:
                                {
                                    newBonus = receiptItem.Cost - GetNewCost(discValue, receiptItem, receiptItem.TotalDiscountSum, receiptItem.ExtMinPrice);
                                    break;
                                }
                            case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.PriceLevelAsSum:
                                {
                                    Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue discountValue;
                                    Phoenix.OS.CashDesk.CashDeskSys.Domain.Article.Package.PriceLevel priceLevel;
                                    if (this.GetPrcLevelAsSumData(receiptItem, discValue.PrcLevel, out discountValue, out priceLevel))
                                    {
                                        var priceLevelMinPrice = priceLevel.ExtMinPrice ?? priceLevel.MinPrice;
                                        var itemDiscSum = receiptItem.Count == 0 ? new Phoenix.Globals.Units.Money(0) : receiptItem.TotalDiscountSum / receiptItem.Count;
                                        newBonus = receiptItem.Cost - this.GetNewPrice(discountValue, receiptItem, itemDiscSum, priceLevelMinPrice) * receiptItem.Count;
                                    }
                                    break;
                                }
                        }
                        if (isAdditional)
                        {
                            // Additive mode adds and rounds against MinPrice.
                            recptBonusSum = this.RoundSum(receiptItem, recptBonusSum + newBonus, receiptItem.MinPrice);
                            if (!string.IsNullOrWhiteSpace(bonus.key) && (string.IsNullOrEmpty(bonusKeys) || Array.IndexOf(bonusKeys.Split(','), bonus.key) < 0))
                            {
                                if (bonusKeys.Length > 0)
                                    bonusKeys += ",";
                                bonusKeys += bonus.key;
                            }
                        }
                        else
                        {
                            // Uses >=, so of two equal bonuses the later one and its key win,
                            // unlike the strict > in SetBonusSum.
                            if (newBonus >= recptBonusSum)
                            {
                                recptBonusSum = newBonus;
                                bonusKeys = string.IsNullOrWhiteSpace(bonus.key) ? string.Empty : bonus.key;
                            }
                        }
                    }
                    catch (Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException e)
                    {
                        Phoenix.Globals.Log.Write(e, this);
                    }
                }

                if (isAdditional)
                {
                    // Limits the additive total so the cost after item and receipt bonuses stays
                    // at least ExtMinPrice × Count + TotalDiscountSum. Example: Cost 500,
                    // ExtMinPrice 100, Count 3, TotalDiscountSum 50 gives a minimum of 350; with
                    // BonusSum 80 and receipt bonus 120 the result would be 300, so the receipt
                    // bonus is cut to 500 − 350 − 80 = 70.
                    var min = receiptItem.ExtMinPrice * receiptItem.Count + receiptItem.TotalDiscountSum;
                    if (receiptItem.Cost - receiptItem.BonusSum - recptBonusSum < min)
                        recptBonusSum = receiptItem.Cost - min - receiptItem.BonusSum;

                    receiptItem.ReceiptBonusSum = recptBonusSum;
                }
                else
                {
                    // In exclusive mode the item bonus and the receipt bonus do not stack: the
                    // larger one stays (a tie goes to the receipt bonus) and the other is zeroed.
                    // A losing receipt bonus also empties the shared key string, including keys
                    // from earlier items.
                    if (recptBonusSum >= receiptItem.BonusSum)
                    {
                        receiptItem.BonusSum = new Phoenix.Globals.Units.Money(0);
                        receiptItem.ReceiptBonusSum = recptBonusSum;
                    }
                    else
                    {
                        receiptItem.ReceiptBonusSum = new Phoenix.Globals.Units.Money(0);
                        bonusKeys = string.Empty;
                    }
                }
                receipt.SalesExtData[Consts.SalesExtKeys.ActionBonusKeys] = bonusKeys;
            }
        }

        /// <summary>
        /// Applies receipt-level discounts to one item, mirroring CalcReceiptBonus but working
        /// against OfferSum and MinPrice, and using the rounding-mode profile parameter to choose
        /// additive or exclusive combining.
        /// </summary>
        private void CalcReceiptDiscount(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, Discount[] discounts)
        {
            // The same parameter also drives CalcOffer, so item offers and receipt discounts are
            // both additive or both exclusive.
            var isAdditional = receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_ROUND_IS_ADDITIONAL_PARAMETER_NAME];
            var discountKeys = string.Empty;
            if (receipt.SalesExtData.ContainsKey(Consts.SalesExtKeys.ActionDiscountKeys) && receipt.SalesExtData[Consts.SalesExtKeys.ActionDiscountKeys] != null)
                discountKeys = receipt.SalesExtData[Consts.SalesExtKeys.ActionDiscountKeys];

            // The stored auto discount sum for the item is dropped before the receipt discount is
            // recomputed.
            if (receiptItem.ReceiptItemEnvironment.ContainsKey(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.AutoDiscountSum))
                receiptItem.ReceiptItemEnvironment.Remove(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.AutoDiscountSum);

            // As with bonuses, the earlier receipt discount is the starting point for adding to it
            // or comparing against it, and the item's field is zeroed first.
            var recptDiscountSum = receiptItem.ReceiptDiscountSum;
            receiptItem.ReceiptDiscountSum = new Phoenix.Globals.Units.Money(0);
            foreach (var disc in discounts)
            {
                try
                {
                    if (!this.IsReceiptDiscount(disc)) continue;

                    var discValue = this.GetDiscountValue(disc.discValues, receipt, receiptItem, false, disc.coupon);
                    if (discValue == null) continue;
                    var newDiscount = new Phoenix.Globals.Units.Money(0);
                    receipt.ReceiptDiscountActive = true;
                    switch (discValue.Type)
                    {
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Newsum:
                            {
                                newDiscount = new Phoenix.Globals.Units.Money(0);
                                this.itemsForAbsDiscount.Add(receiptItem);
                                this.discValuesForAbsDiscout = discValue;
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Price:
                            {
                                // Price and Percent both give the rounded difference between the
                                // cost and the new unit price times Count. Example: Cost 200, new
                                // price 90, Count 2 gives 20 before rounding.
                                newDiscount = this.RoundSum(receiptItem, receiptItem.Cost - this.GetNewPrice(discValue, receiptItem, receiptItem.MinPrice) * receiptItem.Count, receiptItem.MinPrice);
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Percent:
                            {
                                newDiscount = this.RoundSum(receiptItem, receiptItem.Cost - this.GetNewPrice(discValue, receiptItem, receiptItem.MinPrice) * receiptItem.Count, receiptItem.MinPrice);
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Money:
                            {
                                newDiscount = this.RoundSum(receiptItem, receiptItem.Cost - GetNewCost(discValue, receiptItem, receiptItem.MinPrice), receiptItem.MinPrice);
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.PriceLevel:
                            {
                                // A PriceLevel action only switches the item's price level; the
                                // discount amount stays zero.
                                receiptItem.SetPriceLevel(discValue.PrcLevel, false);
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.PriceLevelAsSum:
                            {
                                Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue discountValue;
                                Phoenix.OS.CashDesk.CashDeskSys.Domain.Article.Package.PriceLevel priceLevel;
                                // When the price-level data is found, the discount is priced
                                // against that level's MinPrice. The price level is reset and set
                                // again whether or not the data was found.
                                if (this.GetPrcLevelAsSumData(receiptItem, discValue.PrcLevel, out discountValue, out priceLevel))
                                    newDiscount = this.RoundSum(receiptItem, receiptItem.Cost - this.GetNewPrice(discountValue, receiptItem, priceLevel.MinPrice) * receiptItem.Count, priceLevel.MinPrice);
                                receiptItem.ResetPriceLevel();
                                receiptItem.SetPriceLevel(discValue.PrcLevel, true);
                                break;
                            }
                    }
                    if (isAdditional)
                    {
                        recptDiscountSum = this.RoundSum(receiptItem, recptDiscountSum + newDiscount, receiptItem.MinPrice);
                        if (!string.IsNullOrWhiteSpace(disc.key) && (string.IsNullOrEmpty(discountKeys) || Array.IndexOf(discountKeys.Split(','), disc.key) < 0))
                        {
                            if (discountKeys.Length > 0)
                                discountKeys += ",";
                            discountKeys += disc.key;
                        }
                    }
                    else
                    {
                        if (newDiscount >= recptDiscountSum)
                        {
                            recptDiscountSum = newDiscount;
                            discountKeys = string.IsNullOrWhiteSpace(disc.key) ? string.Empty : disc.key;
                        }
                    }
                }
                catch (Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException e)
                {
                    Phoenix.Globals.Log.Write(e, this);
                }
            }
            if (isAdditional)
            {
                // Caps the additive total so the cost after offer and receipt discount stays at
                // least MinPrice × Count. Example: Cost 400, MinPrice 150, Count 2, OfferSum 50,
                // receipt discount 120 gives 230 < 300, so the receipt discount becomes 400 − 300
                // − 50 = 50.
                var min = receiptItem.MinPrice * receiptItem.Count;
                if (receiptItem.Cost - receiptItem.OfferSum - recptDiscountSum < min)
                    recptDiscountSum = receiptItem.Cost - min - receiptItem.OfferSum;

                receiptItem.ReceiptDiscountSum = recptDiscountSum;
            }
            else
            {
                // In exclusive mode the receipt discount replaces the item offer only when it is
                // at least as large; otherwise it is dropped and the shared keys are cleared.
                if (recptDiscountSum >= receiptItem.OfferSum)
                {
                    receiptItem.OfferSum = new Phoenix.Globals.Units.Money(0);
                    receiptItem.ReceiptDiscountSum = recptDiscountSum;
                }
                else
                {
                    receiptItem.ReceiptDiscountSum = new Phoenix.Globals.Units.Money(0);
                    discountKeys = string.Empty;
                }
            }
            receipt.SalesExtData[Consts.SalesExtKeys.ActionDiscountKeys] = discountKeys;
        }
        /// <summary>
        /// Applies item-level discounts (offers) whose art or grp list matches the item. Amounts go
        /// through SetOfferSum, and price-level actions change the item's price level. The keys of
        /// the offers that took effect are written onto the item.
        /// </summary>
        private void CalcOffer(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, Discount[] discounts)
        {
            var isAdditional = receipt.CurrentCashProfile.Parameters[Phoenix.OS.Globals.CashDesk.CashPvg.ACTIONS_ROUND_IS_ADDITIONAL_PARAMETER_NAME];
            var discountKeys = string.Empty;

            // The stored auto offer sum is removed before item offers are recomputed.
            if (receiptItem.ReceiptItemEnvironment.ContainsKey(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.AutoOfferDiscountSum))
                receiptItem.ReceiptItemEnvironment.Remove(Phoenix.OS.CashDesk.Discount.ReceiptEnvironments.AutoOfferDiscountSum);

            foreach (Discount disc in discounts)
            {
                try
                {
                    if (!this.ContainsReceiptItem(disc.art, disc.grp, receiptItem))
                    {
                        continue;
                    }
                    var discValue = this.GetDiscountValue(disc.discValues, receipt, receiptItem, true, disc.coupon);
                    if (discValue == null)
                    {
                        continue;
                    }

                    bool successful = false;
                    switch (discValue.Type)
                    {
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Newsum:
                            {
                                // Newsum is priced against the item's MinPrice instead of the
                                // discount-aware figures used for bonuses.
                                successful = this.SetOfferSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewCost(discValue, receiptItem, receiptItem.MinPrice));
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Price:
                            {
                                if (discValue.IsArticleSet)
                                {
                                    successful = this.SetOfferSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, (receiptItem.Price - this.GetNewPrice(discValue, receiptItem, receiptItem.MinPrice)) * discValue.ArticleSetQuantity);
                                }
                                else
                                {
                                    successful = this.SetOfferSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewPrice(discValue, receiptItem, receiptItem.MinPrice) * receiptItem.Count);
                                }
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Percent:
                            {
                                if (discValue.IsArticleSet)
                                {
                                    successful = this.SetOfferSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, (receiptItem.Price - this.GetNewPrice(discValue, receiptItem, receiptItem.MinPrice)) * discValue.ArticleSetQuantity);
                                }
                                else
                                {
                                    successful = this.SetOfferSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewPrice(discValue, receiptItem, receiptItem.MinPrice) * receiptItem.Count);
                                }
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.Money:
                            {
                                if (discValue.IsArticleSet)
                                {
                                    successful = this.SetOfferSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, receiptItem.Cost - this.GetNewCost(discValue, receiptItem, receiptItem.MinPrice));
                                }
                                else
                                {
                                    successful = this.SetOfferSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewCost(discValue, receiptItem, receiptItem.MinPrice));
                                }
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.PriceLevel:
                            {
                                // Price level changes always count as successful, so their key is
                                // recorded even though no offer amount is set.
                                receiptItem.SetPriceLevel(discValue.PrcLevel, false);
                                this.isPriceLevelChanged = true;
                                successful = true;
                                break;
                            }
                        case Phoenix.OS.CashDesk.Discount.DiscParser.DiscValueType.PriceLevelAsSum:
                            {
                                Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue discountValue;
                                Phoenix.OS.CashDesk.CashDeskSys.Domain.Article.Package.PriceLevel priceLevel;
                                // Besides setting the offer amount, this switches the item to the
                                // action's price level with the second argument true, and marks
                                // the change in isPriceLevelChanged.
                                if (this.GetPrcLevelAsSumData(receiptItem, discValue.PrcLevel, out discountValue, out priceLevel))
                                {
                                    if (discValue.IsArticleSet)
                                    {
                                        successful = this.SetOfferSum(receiptItem, isAdditional, discValue.ArticleSetQuantity, (receiptItem.Price - this.GetNewPrice(discountValue, receiptItem, priceLevel.MinPrice)) * discValue.ArticleSetQuantity);
                                    }
                                    else
                                    {
                                        successful = this.SetOfferSum(receiptItem, isAdditional, null, receiptItem.Cost - this.GetNewPrice(discountValue, receiptItem, priceLevel.MinPrice) * receiptItem.Count);
                                    }
                                    receiptItem.SetPriceLevel(discValue.PrcLevel, true);
                                    this.isPriceLevelChanged = true;
                                }
                                break;
                            }
                    }

                    // Key handling matches the bonus path: append distinct keys in additive mode,
                    // and keep the latest accepted key in exclusive mode.
                    if (successful)
                    {
                        if (isAdditional)
                        {
                            if (!string.IsNullOrWhiteSpace(disc.key) && (string.IsNullOrEmpty(discountKeys) || Array.IndexOf(discountKeys.Split(','), disc.key) < 0))
                            {
                                if (discountKeys.Length > 0)
                                    discountKeys += ",";
                                discountKeys += disc.key;
                            }
                        }
                        else
                            discountKeys = string.IsNullOrWhiteSpace(disc.key) ? string.Empty : disc.key;
                    }
                }
                catch (Phoenix.OS.CashDesk.Globals.Exceptions.MPDomainException e)
                {
                    Phoenix.Globals.Log.Write(e, this);
                }
            }
            // Stored on the item even when empty, replacing keys from the previous calculation.
            receiptItem.SalesExtData[Consts.SalesExtKeys.ActionItemDiscountKeys] = discountKeys;
        }
        /// <summary>
        /// Evaluates the action condition first and checks the coupon only when a value matched. A
        /// blank coupon means no coupon is required, and a rejected coupon turns the result into
        /// null.
        /// </summary>
        private Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue GetDiscountValue(Phoenix.OS.CashDesk.CashDeskSys.Domain.DiscValues discValues, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, bool isOffer, string coupon)
        {
            var discValue = conditionalParser.GetDisconutValue(discValues, receipt, receiptItem, isOffer);
            if (discValue != null && !string.IsNullOrWhiteSpace(coupon))
            {
                if (!this.ApplyCoupon(coupon, receipt))
                    return null;
            }
            return discValue;
        }
        /// <summary>
        /// Bonus counterpart of GetDiscountValue, with the same coupon rule.
        /// </summary>
        private Phoenix.OS.CashDesk.Discount.DiscParser.DiscValue GetBonusValue(Phoenix.OS.CashDesk.CashDeskSys.Domain.DiscValues bonusValues, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, bool isOffer, string coupon)
        {
            var discValue = conditionalParser.GetBonusValue(bonusValues, receipt, receiptItem, isOffer);
            if (discValue != null && !string.IsNullOrWhiteSpace(coupon))
            {
                if (!this.ApplyCoupon(coupon, receipt))
                    return null;
            }
            return discValue;
        }
        /// <summary>
        /// Decides whether a coupon code may be used on this receipt. Each receipt keeps a list of
        /// rejected codes and a dictionary of accepted coupons with their transaction ids. A code
        /// not seen before is looked up through the coupon gateway and, if valid, accepted under a
        /// new transaction id.
        /// </summary>
        private bool ApplyCoupon(string couponCode, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            System.Collections.Generic.Dictionary<Phoenix.OS.Globals.Entities.Coupon, Guid> actCoupons;
            // Created up front so the catch block always has a list to add the code to.
            System.Collections.Generic.List<string> badCoupons = new System.Collections.Generic.List<string>();
            try
            {
                if (!receipt.ReceiptEnvironment.ContainsKey(Consts.ReceiptEnvironments.ActionsCoupons))
                {
                    actCoupons = new System.Collections.Generic.Dictionary<Phoenix.OS.Globals.Entities.Coupon, Guid>();
                    receipt.ReceiptEnvironment.Add(Consts.ReceiptEnvironments.ActionsCoupons, actCoupons);
                }
                else
                    actCoupons = (System.Collections.Generic.Dictionary<Phoenix.OS.Globals.Entities.Coupon, Guid>)receipt.ReceiptEnvironment[Consts.ReceiptEnvironments.ActionsCoupons];
                if (!receipt.ReceiptEnvironment.ContainsKey(Consts.ReceiptEnvironments.BadCoupons))
                    receipt.ReceiptEnvironment.Add(Consts.ReceiptEnvironments.BadCoupons, badCoupons);
                else
                    badCoupons = (System.Collections.Generic.List<string>)receipt.ReceiptEnvironment[Consts.ReceiptEnvironments.BadCoupons];
                // Codes rejected earlier for this receipt fail at once, without another service
                // call.
                if (badCoupons.Contains(couponCode))
                    return false;
                // A coupon already accepted on this receipt is matched by code and reused without
                // a second AcceptCoupon call.
                var coupon = actCoupons.Select(item => item.Key).FirstOrDefault(item => item.CouponCode == couponCode);
                if (coupon != null)
                    return true;
                // Without a gateway the code is rejected but not added to the bad list, so it is
                // checked again on the next call.
                if (!base.ServiceContainer.Contains<Phoenix.OS.OnlineServices.ICouponServiceGateway>()) return false;
                var service = base.ServiceContainer.GetService<Phoenix.OS.OnlineServices.ICouponServiceGateway>();
                coupon = service.GetCoupon(receipt.CurrentSareaId, receipt.CurrentCashDeskId, receipt.CurrentCashierId, couponCode);
                // Rejected when not found, in the DoNotUsed state, or past a stop time compared
                // with local DateTime.Now.
                if (coupon == null || coupon.CouponState == Phoenix.OS.Globals.Entities.CouponState.DoNotUsed || (coupon.CouponStopTime.HasValue && coupon.CouponStopTime.Value < DateTime.Now))
                {
                    badCoupons.Add(couponCode);
                    return false;
                }
                // The transaction id is stored with the coupon so that ReceiptCanceled can pass it
                // to CancelCoupon.
                Guid transactionID = Guid.NewGuid();
                service.AcceptCoupon(receipt.CurrentSareaId, receipt.CurrentCashDeskId, receipt.CurrentCashierId, coupon.CouponID, transactionID);
                actCoupons.Add(coupon, transactionID);
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a failed AcceptCoupon, marks the code as bad for the rest
                // of this receipt.
                Phoenix.Globals.Log.Write(e, null);
                badCoupons.Add(couponCode);
                return false;
            }
        }
        /// <summary>
        /// Отменяет действие купона товарной акции в ходе отмены операции
        /// </summary>
        /// <param name="coupon">Купон для отмены</param>
        /// <param name="transactionID">Код успешной транзакции применения купона</param>
        /// <returns>true - купон отменён, false - отмена не выполнена</returns>
        private bool CancelCoupon(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt, Phoenix.OS.Globals.Entities.Coupon coupon, Guid transactionID)
        {
            try
            {
                // Without a gateway, cancellation reports false and the coupon stays in the
                // receipt's accepted dictionary.
                if (!base.ServiceContainer.Contains<Phoenix.OS.OnlineServices.ICouponServiceGateway>()) return false;
                var service = base.ServiceContainer.GetService<Phoenix.OS.OnlineServices.ICouponServiceGateway>();
                service.CancelCoupon(receipt.CurrentSareaId, receipt.CurrentCashDeskId, receipt.CurrentCashierId, coupon.CouponID, transactionID);
                return true;
            }
            catch (Exception e)
            {
                Phoenix.Globals.Log.Write(e, null);
                return false;
            }
        }
        /// <summary>
        /// A discount counts as receipt-level when both its art and grp lists are null or empty.
        /// </summary>
        private bool IsReceiptDiscount(Discount disc)
        {
            return (disc.art == null || disc.art.Length == 0) && (disc.grp == null || disc.grp.Length == 0);
        }
        private bool IsReceiptBonus(Bonus bonus)
        {
            return (bonus.art == null || bonus.art.Length == 0) && (bonus.grp == null || bonus.grp.Length == 0);
        }
        /// <summary>
        /// Checks the article id against art first, then asks the item's article whether it belongs
        /// to any listed group; null lists match nothing.
        /// </summary>
        private bool ContainsReceiptItem(Int32[] art, Int32[] grp, Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem)
        {
            if (art != null && art.Contains(receiptItem.ArticleId))
                return true;
            else if (grp != null && grp.Any(item => receiptItem.GetArticle().ContainsGroup(item)))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Rounds the new offer against MinPrice. Additive mode adds it to OfferSum and always
        /// succeeds. Otherwise it replaces OfferSum only when strictly larger; for example,
        /// OfferSum 20 and new 15 leaves 20 and returns false. The set count is stored only on
        /// success.
        /// </summary>
        private bool SetOfferSum(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, bool isSumDiscount, Phoenix.Globals.Units.Quantity? articleSetQuantity, Phoenix.Globals.Units.Money summa)
        {
            bool isSuccessful = false;
            var newOffer = this.RoundSum(receiptItem, summa, receiptItem.MinPrice);
            if (isSumDiscount)
            {
                receiptItem.OfferSum = RoundSum(receiptItem, receiptItem.OfferSum + newOffer, receiptItem.MinPrice);
                isSuccessful = true;
            }
            else if (newOffer > receiptItem.OfferSum)
            {
                receiptItem.OfferSum = newOffer;
                isSuccessful = true;
            }
            if (isSuccessful && articleSetQuantity.HasValue)
                receiptItem.ArticleSetCount = articleSetQuantity.Value;
            return isSuccessful;
        }
        /// <summary>
        /// Same rules as SetOfferSum, applied to BonusSum and BonusArticleSetCount and rounded
        /// against ExtMinPrice.
        /// </summary>
        private bool SetBonusSum(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt.ReceiptItem receiptItem, bool isSumBonus, Phoenix.Globals.Units.Quantity? articleSetQuantity, Phoenix.Globals.Units.Money summa)
        {
            bool isSuccessful = false;
            var newBonus = this.RoundSum(receiptItem, summa, receiptItem.ExtMinPrice);
            if (isSumBonus)
            {
                receiptItem.BonusSum = this.RoundSum(receiptItem, receiptItem.BonusSum + newBonus, receiptItem.ExtMinPrice);
                isSuccessful = true;
            }
            else if (newBonus > receiptItem.BonusSum)
            {
                receiptItem.BonusSum = newBonus;
                isSuccessful = true;
            }
            if (isSuccessful && articleSetQuantity.HasValue)
                receiptItem.BonusArticleSetCount = articleSetQuantity.Value;
            return isSuccessful;
        }
        
        /// <summary>
        /// Returns the client's action data, caching it in the receipt environment together with
        /// the client id; a receipt without a client uses id 0. The cache is reused only while the
        /// client id matches, so changing the card reloads the data. A stored null is not a hit, so
        /// such receipts query the database again on each call.
        /// </summary>
        private ActionsData GetReceiptDiscValues(Phoenix.OS.CashDesk.CashDeskSys.Domain.Receipt receipt)
        {
            int clntID = 0;
            if ((receipt.ReceiptDiscount != null) && (receipt.ReceiptDiscount.Client != null))
                clntID = receipt.ReceiptDiscount.Client.ClientId;
            object data;
            ActionsData actionsData = null;
            if (receipt.ReceiptEnvironment.TryGetValue(Consts.ReceiptEnvironments.ActionsData, out data))
            {
                actionsData = data as ActionsData;
                if (actionsData != null && actionsData.clientID == clntID)
                    return actionsData;
                else
                    actionsData = null;
            }

            // Only the client id is set here; the deletion-flag parameter keeps the 0 it was given
            // when the query was created.
            this.GetActionsDataQuery.Parameters[Consts.ClntActions.ClntId].ParamValue = clntID;
            var dt = DataBase.GetDir(this.GetActionsDataQuery, false);
            // Only the first returned row is used, and its data column is read as bytes holding
            // UTF-8 JSON.
            if (dt.Rows.Count > 0 && !dt.Rows[0].IsNull(Consts.ClntActions.ActionsData))
            {
                string sData = Encoding.UTF8.GetString((byte[])dt.Rows[0][Consts.ClntActions.ActionsData]);
                if (!String.IsNullOrEmpty(sData.Trim()))
                {
                    actionsData = Newtonsoft.Json.JsonConvert.DeserializeObject<ActionsData>(sData);
                    actionsData.clientID = clntID;
                    // Must run before any calculation uses the data, because the calc methods read
                    // discValues, which only this step fills in.
                    this.PrepareActionsData(actionsData);
                }
            }
            receipt.ReceiptEnvironment[Consts.ReceiptEnvironments.ActionsData] = actionsData;
            return actionsData;
        }
        /// <summary>
        /// Replaces missing arrays with empty ones so the calculation loops need no null checks,
        /// and builds a DiscValues for each entry from its date, time, condition and value.
        /// </summary>
        private void PrepareActionsData(ActionsData actionsData)
        {
            if (actionsData.discount == null) actionsData.discount = new Discount[0];
            if (actionsData.bonus == null) actionsData.bonus = new Bonus[0];

            int counter = 0;
            foreach (Discount discount in actionsData.discount)
            {
                // Each DiscValues takes four consecutive ids from a counter shared by discounts
                // and bonuses, evaluated left to right: the first discount gets 1–4, the second
                // 5–8, and the first bonus continues after the last discount.
                var discValues = new Phoenix.OS.CashDesk.CashDeskSys.Domain.DiscValues(++counter, ++counter, ++counter, ++counter);
                discValues.DiscDate = discount.date;
                discValues.DiscTime = discount.time;
                discValues.DiscCondition = discount.cond;
                discValues.DiscValue = discount.value;
                discount.discValues = discValues;
            }
            foreach (Bonus bonus in actionsData.bonus)
            {
                var discValues = new Phoenix.OS.CashDesk.CashDeskSys.Domain.DiscValues(++counter, ++counter, ++counter, ++counter);
                discValues.BonusDate = bonus.date;
                discValues.BonusTime = bonus.time;
                discValues.BonusCondition = bonus.cond;
                discValues.BonusValue = bonus.value;
                bonus.discValues = discValues;
            }
        }
        private Phoenix.OS.DataProviders.PrepQuery GetActionsDataQuery { get; set; }
        /// <summary>
        /// Selects all columns of the actions table where the client id and the deletion flag equal
        /// parameters named with the provider prefix plus the column name; both parameters default
        /// to 0.
        /// </summary>
        private Phoenix.OS.DataProviders.PrepQuery CreateGetActionsDataQuery()
        {
            var query_prm = new Phoenix.OS.DataProviders.QueryParamCollection();
            query_prm.Add(new Phoenix.OS.DataProviders.QueryParam(Consts.ClntActions.TableName, Consts.ClntActions.ClntId, Consts.ClntActions.ClntId, 0));
            query_prm.Add(new Phoenix.OS.DataProviders.QueryParam(Consts.ClntActions.TableName, Phoenix.OS.Globals.SyncConst.DelFlagField, Phoenix.OS.Globals.SyncConst.DelFlagField, 0));
            string sql = string.Format("SELECT * FROM {2} WHERE {3} = {0}{3} AND {1} = {0}{1} ",
                    Phoenix.OS.DataProviders.QueryParam.ParamsPref,
                    Phoenix.OS.Globals.SyncConst.DelFlagField,
                    Consts.ClntActions.TableName,
                    Consts.ClntActions.ClntId);
            return new Phoenix.OS.DataProviders.PrepQuery(sql, query_prm);
        }
        /// <summary>
        /// Opens the connection through IDataBaseService on first use and keeps returning the same
        /// instance afterwards.
        /// </summary>
        private Phoenix.OS.DataProviders.IMPDataBase DataBase
        {
            get
            {
                if (this.localDB == null)
                    this.localDB = base.ServiceContainer.GetService<Phoenix.OS.BCA.BCACashDesk.Services.IDataBaseService>().GetOpenedConnect();
                return this.localDB;
            }
        }
    }
}
