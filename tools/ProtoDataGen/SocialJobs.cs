// The protos the social jobs need (the social dialog, the shop categories it and the resource widgets
// open): the social dialog's banner carousel, the shop categories looked up by name and a row in
// specials, social and card packs, with the card pack's chest and its table (the feed types
// every feed entry is compared with are in ServerJobs.cs). Each body mirrors its class's Load.
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static partial class Content
	{
		static partial void DefineSocialJobs(ProtoFile f)
		{
			// ProtoDialog.Load: dialog objects, type, priority. SocialDialog.Show -> CyclingImages.SetupOfferItems
			// shows the "Banners" objects as its carousel: one banner (its art not here: no image name).
			f.Add("dialog", "Banners", b =>
			{
				b.Int(1);
				WriteBanner(b);
				b.Int((int)ProtoDialog.ProtoDialogType.Offer);
				b.Int(100); // priority
			});

			// ProtoShopCategory.Load: name, description, priority, hidden, hint icon. The categories
			// ShopDialog opens by name (a tab each): specials with no category while the FTUE runs
			// (BuilderOverlay.OnPandoraClick), card packs after it; gems from the gems widget and
			// GemUseDialog; social from the connections widget and SocialDialog.OnFriendsAddSlotsClicked.
			f.Add("shop_category", "specials", b => { b.Str("Specials"); b.Str("Offers of the day."); b.Int(0); b.Bool(false); b.Str(""); });
			f.Add("shop_category", "gems", b => { b.Str("Gems"); b.Str("Gems from the store."); b.Int(4); b.Bool(false); b.Str(""); });
			f.Add("shop_category", "social", b => { b.Str("Social"); b.Str("More connection slots."); b.Int(5); b.Bool(false); b.Str(""); });
			f.Add("shop_category", "cardpacks", b => { b.Str("Card Packs"); b.Str("Packs of cards."); b.Int(6); b.Bool(false); b.Str(""); });

			// A row for each (WriteShopItem, ServerJobs.cs; type 0 connections, 1 resource, 4 chest; recipient 0
			// self; cost type 1 resource): specials offers only while the FTUE runs (FTUEOnly) 500 wood for
			// 5 gems; social 3 connection slots for 20 gems (PurchaseShopItemCommand: AddConnectionSlots);
			// card packs a chest rolled twice for 20 gems.
			f.Add("shop_item", "starter_wood", b => WriteShopItem(b, "Starter Wood", "shop_category/specials", (int)ProtoShopItem.ProtoShopItemType.resource, (int)ProtoShopItem.ProtoShopRecipient.self, "resources/wood", 500, (int)ProtoShopItem.ProtoShopItemCostType.resource, "resources/gems", 5, "", ftueOnly: true));
			f.Add("shop_item", "connection_slots", b => WriteShopItem(b, "Connection Slots", "shop_category/social", (int)ProtoShopItem.ProtoShopItemType.connections, (int)ProtoShopItem.ProtoShopRecipient.self, null, 3, (int)ProtoShopItem.ProtoShopItemCostType.resource, "resources/gems", 20, ""));
			f.Add("shop_item", "card_pack", b => WriteShopItem(b, "Card Pack", "shop_category/cardpacks", (int)ProtoShopItem.ProtoShopItemType.chest, (int)ProtoShopItem.ProtoShopRecipient.self, "chest/card_pack", 2, (int)ProtoShopItem.ProtoShopItemCostType.resource, "resources/gems", 20, ""));

			// ProtoChest.Load: name, icon (blank), seconds to unlock, table, chest and buckle prefabs (blank), key
			// cost, and the cost BuyCardPackCommand reads (resource, amount): the row's.
			f.Add("chest", "card_pack", b =>
			{
				b.Str("Card Pack"); b.Str("");
				b.Int(0);
				b.Ref("random_tables/card_pack");
				b.Str(""); b.Str("");
				b.Fixed(0);
				b.Int((int)RTSResource.gems); b.Fixed(20);
			});

			// ProtoRandomTable.Load of the chest's table: unweighted, a roll in [0, max roll 2) lands on one card
			// (ProtoRandomItem.Load; unweighted, IsRollInRange takes a range's end too): hoplite on 0, archer on 1.
			f.Add("random_tables", "card_pack", b =>
			{
				b.StrOrEmpty(""); // icon
				b.Int(0); // total weight: none (unweighted)
				b.Int(2);
				for (int i = 0; i < 2; i++)
				{
					b.Int((int)ProtoRandomItem.ItemType.card); b.Id(null); b.Ref(i == 0 ? "cards/hoplite" : "cards/archer");
					b.Int(1); b.Int(1); // quantity min, max
					b.Int(i); b.Int(i); // range min, max
					b.Int(1); b.Bool(false); // star, unfusable
					b.Int(0); // weight: none
					b.Bool(false); // conditions
				}
				b.Int(2); // max roll
				b.Bool(false); // not all items guaranteed
				b.Bool(false); b.Bool(false); b.Bool(false); // card allowances, rarity allowances, star weights
			});
		}

		/// <summary>
		/// ProtoDialog.ProtoDialogObject.Load of a banner with the class's defaults: transform name, anchor
		/// and keep aspect (as text), type, position, rotation, height, width, text, font, text colour, font
		/// size, alignment, image name (blank), image colour, image type, priority, actions, children,
		/// button sound.
		/// </summary>
		static void WriteBanner(Body b)
		{
			b.Str("Banner");
			b.Str(ProtoDialog.AnchorPresets.MiddleCenter.ToString()); b.Str(false.ToString());
			b.Int((int)ProtoDialog.ProtoDialogObject.ProtoDialogObjectType.Banner);
			b.Fixed(0); b.Fixed(0); // anchored position (FVector2)
			b.V3(0, 0, 0); // euler angles
			b.Fixed(0); b.Fixed(0); // height, width
			b.Str(""); b.Str(""); // text, font
			WriteWhite(b); // text colour
			b.Int(20); b.Int(0); // font size, alignment
			b.Str(""); // image name
			WriteWhite(b); // image colour
			b.Int(0); // image type
			b.Int(100); // priority
			b.Int(0); b.Int(0); // actions, children
			b.Str(""); // button sound
		}

		/// <summary>BFColor.Load of opaque white: r, g, b, a.</summary>
		static void WriteWhite(Body b)
		{
			for (int i = 0; i < 4; i++)
				b.Fixed(1);
		}
	}
}
