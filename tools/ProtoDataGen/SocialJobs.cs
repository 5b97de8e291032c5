// The protos the social jobs need (the social dialog, the shop categories it and the resource widgets
// open): the social dialog's banner carousel and the shop categories looked up by name (the feed types
// every feed entry is compared with are in ServerJobs.cs). Each body mirrors its class's Load.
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
