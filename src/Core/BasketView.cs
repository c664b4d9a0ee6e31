/*
 * Turns a BasketState into the basket's row on her page, a JSON payload for the HUD, and a hash
 * term for the HUD signature. It holds no state and reads only the basket and the language flag.
 */
using System.Collections.Generic;
using System.Text;

namespace NeighborBasket.Core
{
    /// <summary>How the basket appears outside its own menu: on her page, on the HUD, and such. Pure; the calling system supplies the items and names.</summary>
    public static class BasketView
    {
        /// <summary>The basket's line on her page.</summary>
        public static CardView.CardRow Row(BasketState basket, bool isChinese)
        {
            // Away wins over everything, so an away basket shows the away text even if Items is
            // not empty; only a home basket with items lists them.
            var text = basket.IsAway ? Texts.BasketAwayValue.Pick(isChinese)
                : basket.Items.Count == 0 ? Texts.BasketEmptyValue.Pick(isChinese)
                : List(basket.Items, isChinese);
            // The "warn" style is set only when HasItems is true, that is, home and not empty.
            return new CardView.CardRow(Texts.BasketTitle.Pick(isChinese), text, basket.HasItems ? "warn" : "", "");
        }

        /// <summary>The HUD payload (the "basket" message) for a basket that can be taken from, or null: nothing, or she has it out.</summary>
        public static string HudJson(BasketState basket, bool isChinese)
        {
            // This property pattern is also false for null, so a null basket returns null as well.
            if (basket is not { HasItems: true })
            {
                return null;
            }

            var text = Texts.HudBasket.Say(isChinese, List(basket.Items, isChinese));
            // Each string goes through JsText.Literal, giving for example
            // {"text":"…","title":"…","items":["A","B"]}.
            var json = new StringBuilder("{\"text\":").Append(JsText.Literal(text));
            json.Append(",\"title\":").Append(JsText.Literal(Texts.HudBasketTitle.Pick(isChinese)));
            json.Append(",\"items\":[");
            for (var i = 0; i < basket.Items.Count; i++)
            {
                if (i > 0)
                {
                    json.Append(',');
                }

                json.Append(JsText.Literal(basket.Items[i]));
            }

            return json.Append("]}").ToString();
        }

        /// <summary>Folded into the HUD signature so the line appears and changes when the basket does.</summary>
        public static ulong Mix(ulong print, BasketState basket)
        {
            if (basket == null)
            {
                // Null mixes in -1, so a missing basket yields a different signature from any
                // present one.
                return Print.Mix(print, -1L);
            }

            print = Print.Mix(print, basket.IsAway);
            foreach (var item in basket.Items)
            {
                print = Print.Mix(print, item);
            }

            // The count is mixed in after the items as a final term.
            return Print.Mix(print, basket.Items.Count);
        }

        private static string List(IReadOnlyList<string> items, bool isChinese)
        {
            return string.Join(isChinese ? "、" : ", ", items);
        }
    }
}
