/*
 * Defines a server-first command for buying a shop item meant as a gift to other players.
 * RequirementsMet checks that the player has someone to receive it, based on the item's Recipient
 * setting. GetCosts prices the item from its resource cost, passes the UseGems flag along and
 * caches the result. Execute records the purchase in SimStats and then accepts only random-table
 * items. The shop item id, message, key and UseGems flag are persisted in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class PurchaseShopGiftCommand : ServerFirstCommand
	{
		#region Constructor
		public PurchaseShopGiftCommand()
		{

		}

		public PurchaseShopGiftCommand(ProtoId shopItem, string message, string key)
		{
            mShopItem = shopItem;
			mMessage = message;
			mKey = key;
            UseGems = false;
		}
		#endregion
			
		#region Public Properties

		/// <summary>
		/// Setting UseGems clears the cached costs, so the next GetCosts call rebuilds them with
		/// the new flag; Load also goes through this setter.
		/// </summary>
		public bool UseGems
		{
			get
			{
				return this.mUseGems;
			}
			set
			{
				this.mUseGems = value;
				this.mCosts = null;
			}
		}

		#endregion

		#region Simulation Methods

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			// Failures set ok to false without returning, so every failing condition adds its own
			// message to errors.
			bool ok = true;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                ok = false;
            }

            ProtoShopItem item = mShopItem.Proto as ProtoShopItem;
            // Recipient decides which check runs. Friends needs at least one friend. Guild needs a
            // guild of at least two members, so a guild of one is refused. Friends_and_guild
            // passes if either holds. Any other Recipient value adds no check.
            if (item.Recipient == ProtoShopItem.ProtoShopRecipient.friends)
            {
                int numFriends = FollowerManagerUX.Instance.GetNumberOfFriends();
                if (numFriends < 1)
                {
                    errors.ConditionallyAdd("Follow players who are following you to create friends to send this gift to.");
                    ok = false;
                }
            }
            else if (item.Recipient == ProtoShopItem.ProtoShopRecipient.guild)
            {
                bool inGuild = (GuildManagerUX.Instance.CurrentGuild != null);
                if (!inGuild)
                {
                    errors.ConditionallyAdd("Must be in a guild to send a guild gift.");
                    ok = false;
                }
                else if (GuildManagerUX.Instance.CurrentGuild.TotalMembers < 2)
                {
                    errors.ConditionallyAdd("Must have guild-mates to send a guild gift.");
                    ok = false;
                }
            }
            else if (item.Recipient == ProtoShopItem.ProtoShopRecipient.friends_and_guild)
            {
                bool inGuild = (GuildManagerUX.Instance.CurrentGuild != null);
                int numFriends = FollowerManagerUX.Instance.GetNumberOfFriends();
                // The && short-circuits, so CurrentGuild's member count is read only when the
                // player is in a guild.
                bool guildMates = inGuild && GuildManagerUX.Instance.CurrentGuild.TotalMembers >= 2;
                bool friends = numFriends > 0;
                if (!guildMates && !friends)
                {
                    errors.ConditionallyAdd("Must either have guild-mates or friends to send this gift.");
                    ok = false;
                }
            }

			return ok;
		}

		public override Cost[] GetCosts(RTSSimulation sim)
		{
			// The array is built once per UseGems setting; a resource-cost item yields one cost
			// entry for CostAmount in the item's CostResource type.
			if (mCosts == null)
			{
				ProtoShopItem item = mShopItem.Proto as ProtoShopItem;

				if (item.CostType == ProtoShopItem.ProtoShopItemCostType.resource)
				{
					this.mCosts = new Cost[] {	new BuilderResourceCost(item.CostResource.ResourceType, item.CostAmount, this.UseGems) };
				}
				else if (item.CostType == ProtoShopItem.ProtoShopItemCostType.IAP)
				{
					return null;
				}
			}

			return this.mCosts;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			ProtoShopItem item = mShopItem.Proto as ProtoShopItem;

			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

            Dictionary<string, object> instantArgs = null;
            List<string> recipients = new List<string>();
            if (item.Recipient == ProtoShopItem.ProtoShopRecipient.friends
                || item.Recipient == ProtoShopItem.ProtoShopRecipient.friends_and_guild)
            {
                recipients.Add("friends");
            }
            if (item.Recipient == ProtoShopItem.ProtoShopRecipient.guild
                || item.Recipient == ProtoShopItem.ProtoShopRecipient.friends_and_guild)
            {
                recipients.Add("guild");
            }

            // The gift purchase is counted before the item type is checked, so unsupported types
            // are still recorded.
            builderSim.SimStats.StoreGiftPurchased();

			// Randomtable is the only type that doesn't hit the assert.
			switch (item.Type)
			{
                case ProtoShopItem.ProtoShopItemType.randomtable:
                {
                    instantArgs = new Dictionary<string, object>();
                    instantArgs.Add("table", item.ProtoId.Name);
                }
				break;

				default:
                    BFDebug.Assert("PurchaseShopGiftCommand: unsupported item type");
					break;
			}
		}
		#endregion

		#region Serialization
		public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			base.Save(registry, writer);
			// Load reads these fields back in this exact order, so the two methods must change
			// together.
			writer.Write(cVersion);
            writer.Write(mShopItem);
			writer.Write(mMessage);
			writer.Write(mKey);
			writer.Write(UseGems);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			ushort version = reader.ReadVersion(cVersion);

			if (version >= 1)
			{
                mShopItem = reader.Read<ProtoId>();
				mMessage  = reader.ReadString();
				mKey      = reader.ReadString();
				UseGems   = reader.ReadBoolean();
			}
		}
		#endregion

		private Cost[] mCosts;
        private ProtoId mShopItem;
		private bool mUseGems;
		private string mMessage;
		private string mKey;
		private const ushort cVersion = (1);
	}
}
