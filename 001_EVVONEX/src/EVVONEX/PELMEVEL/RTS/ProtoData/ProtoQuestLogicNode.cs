/*
 * Describes one node of a quest condition tree that is read from binary data and evaluated against
 * the running sim. And, Or and Not nodes combine their Children recursively through
 * IsNodeComplete. Every other type tests a single fact, such as building counts, player level, a
 * resource amount, an unlocked card, a quest counter, the current god, or whether the quest
 * manager has recorded this node's UID. A node takes a UID from a static counter when it is built,
 * but Load overwrites it with the stored value so that runtime state keyed by UID matches the
 * data.
 */
using EVVONEX.Core.Math;
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	public sealed class ProtoQuestLogicNode : IStreamSerializable {
		public enum LogicType {
			And,
			Or,
			Counter,
			Quest,
			Building,
			PlayerLevel,
			ResourceAmount,
			TrainedUnits,
			UnitUnlocked,
			CardSocketed,
			Not,
			True,
			False,
			UXDialogOpen,
			UXDialogClosed,
			FTUEComplete,
			God,
			GodLocked,
			InBuildMode,
			TimeElapsed,
			NotFollowingAnyone,
			InGuild,
		};

		public LogicType NodeType;
		public List<ProtoQuestLogicNode> Children;
		public string CounterToComplete;
		public ProtoId QuestToCompleteId = ProtoId.Null;
		public RTSResource ResourceType = RTSResource.cMaxResources;
		public ProtoId UnitUnlockedCardId = ProtoId.Null;
		/// <summary>
		/// Backs both DialogName and GodName. Load fills it only for UXDialogOpen, UXDialogClosed
		/// and God nodes.
		/// </summary>
		private string mStringData;
		public ProtoId mLockedGod;
		public int mPlayerLevel;
		public string mUnitFamily;
		public int mUnitLevel;
		/// <summary>
		/// Shared by two node types: Building reads it as the minimum number of qualifying
		/// buildings, and ResourceAmount reads it as the minimum resource amount.
		/// </summary>
		public int mUnitCount;
		public FixedPointNumber mTimeElapsed;

		// This UID is used to match logic nodes to their runtime version
		public int UID;
		/// <summary>
		/// Grows by one for each node built with any constructor. ResetUID sets it back to 1.
		/// </summary>
		private static int sUID = 1;

		public ProtoQuestLogicNode() {
			UID = sUID++;
		}

		public ProtoQuestLogicNode(LogicType type) {
			NodeType = type;

			UID = sUID++;
		}

		/// <summary>
		/// Deep copy. Each child is copied recursively, and the copy gets a new UID instead of q's.
		/// ResourceType, UnitUnlockedCardId, mStringData and mLockedGod are copied as well.
		/// </summary>
		public ProtoQuestLogicNode(ProtoQuestLogicNode q) {
			NodeType = q.NodeType;
			CounterToComplete = q.CounterToComplete;
			QuestToCompleteId = q.QuestToCompleteId;
			ResourceType = q.ResourceType;
			UnitUnlockedCardId = q.UnitUnlockedCardId;
			mStringData = q.mStringData;
			mLockedGod = q.mLockedGod;
			mPlayerLevel = q.mPlayerLevel;
			mUnitFamily = q.mUnitFamily;
			mUnitLevel = q.mUnitLevel;
			mUnitCount = q.mUnitCount;
			mTimeElapsed = q.mTimeElapsed;

			if (q.Children != null) {
				Children = new List<ProtoQuestLogicNode>();
				foreach (ProtoQuestLogicNode child in q.Children) {
					ProtoQuestLogicNode c = new ProtoQuestLogicNode(child);
					Children.Add(c);
				}
			}

			UID = sUID++;
		}

		public string DialogName {
			get { return mStringData; }
		}

		public string GodName {
			get {
				return mStringData;
			}
		}

		/// <summary>
		/// instance is null when quest activation is being checked. The Building, PlayerLevel,
		/// ResourceAmount and UnitUnlocked branches return false when sim is null.
		/// </summary>
		public bool IsNodeComplete(RTSBuilderSim sim, QuestInstance instance) {
			switch (NodeType) {
			// An And node with no children is true. Otherwise it stops at the first child that is
			// not complete.
			case LogicType.And:
				if (Children != null && Children.Count > 0) {
					foreach (ProtoQuestLogicNode node in Children) {
						if (!node.IsNodeComplete(sim, instance)) {
							return false;
						}
					}
				}
				return true;
			// A Not node is true only if none of its children is complete, so with several
			// children it acts as "none of". With no children it is false.
			case LogicType.Not:
				if (Children != null && Children.Count > 0) {
					foreach (ProtoQuestLogicNode node in Children) {
						if (node.IsNodeComplete(sim,instance)) {
							return false;
						}
					}
				} else {
					return false;
				}
				return true;
			// An Or node with no children is true. Otherwise it is true at the first complete
			// child and false if none is complete.
			case LogicType.Or:
				if (Children != null && Children.Count > 0) {
					foreach (ProtoQuestLogicNode node in Children) {
						if (node.IsNodeComplete(sim, instance)) {
							return true;
						}
					}
				} else {
					return true;
				}
				return false;
			// A Counter node needs a quest instance. During activation checks instance is null, so
			// the node asserts and returns false.
			case LogicType.Counter:
				if (instance == null) {
					BFDebug.Assert("Counter node used in quest activation criteria.  Don't do that.");
					return false;
				}
				return instance.IsCounterComplete(CounterToComplete);
			case LogicType.Quest:
				return sim.QuestManager.IsQuestCompleted(QuestToCompleteId);
			case LogicType.Building:
				if (sim == null) {
					// We are checking on quest activation status
					return false;
				}
				List<RTSBuilderObject> builders = sim.GetBuildingsWithFamily(mUnitFamily, null);
				if (builders == null) {
					return false;
				}
				// Counts finished buildings of the family whose Stars reach mUnitLevel. Example:
				// with mUnitLevel 2 and mUnitCount 3, buildings with stars 1, 2, 3 and 3, one of
				// the 3s still under construction, give a count of 2, so the node is false.
				int count = 0;
				foreach(RTSBuilderObject bo in builders) {
					if (!bo.IsUnderConstruction && bo.ProtoBuilding.Stars >= mUnitLevel) {
						count++;
					}
				}
				return count >= mUnitCount;

			case LogicType.PlayerLevel:
				if (sim == null) {
					return false;
				}
				// True once the rank that matches the player's current XP has a Level of at least
				// mPlayerLevel.
				return mPlayerLevel <= RTSData.LoadedData.GetPlayerRankForXp(sim.PlayerXp).Level;
			case LogicType.ResourceAmount:
				if (sim == null) {
					return false;
				}
				// The resource amount is converted to an int and must be at least mUnitCount.
				int resAmount = sim.GetResourceAmount(ResourceType).ToInt();
				return resAmount >= mUnitCount;
			case LogicType.UnitUnlocked:
				if (sim == null || UnitUnlockedCardId.IsNull) {
					return false;
				}
				// The card counts as unlocked as soon as any card instance of that proto exists.
				RTSCardInstanceData cardData = sim.CardManager.GetFirstInstanceofProtoID(UnitUnlockedCardId);
				return (cardData != null);

			// Load reads a family, level and count for TrainedUnits, but this evaluation ignores
			// them and returns false.
			case LogicType.TrainedUnits: 
				return false;
			case LogicType.True: 
				return true;
			case LogicType.False: 
				return false;
			case LogicType.FTUEComplete:
				return (sim.QuestManager != null) ? sim.QuestManager.IsFTUEComplete : false;
			case LogicType.UXDialogOpen:
			case LogicType.UXDialogClosed:
			case LogicType.InBuildMode:
			case LogicType.TimeElapsed:
			case LogicType.NotFollowingAnyone:
			case LogicType.InGuild:
				// These types are not computed here. They pass only after their UID has been added
				// to QuestManager.mUXLogicNodePassed, which is why the UID read from data must
				// stay stable.
				return (sim.QuestManager.mUXLogicNodePassed.Contains(UID));
			case LogicType.God:
				// Compares the sim's current god name with the string that Load read for this
				// node.
				return sim.GetCurrentGodName() == GodName;
			case LogicType.GodLocked:
				// True while the god referenced by mLockedGod has not been unlocked.
				return !sim.GodManager.GodUnlocked(mLockedGod.Proto as ProtoGod);
			}
			// CardSocketed, and any value without a case above, lands here and yields false.
			BFDebug.Assert("Invalid node type");
			return false;
		}

		//---------------------------------------------------
		// SavingLoading
		//
		public void Save(System.IO.BinaryWriter writer) {
			BFDebug.Assert("ProtoQuestLogicNode can not be serialized on device");
		}

		public void Load(System.IO.BinaryReader reader) {
			// Reads the type first, then only the fields that type uses, and the UID last. The
			// field order for each type must match the data being read. Each child of an And, Or
			// or Not node is loaded through this same method.
			NodeType = (LogicType)reader.Read7BitEncodedInt32();
			if (NodeType == LogicType.And || NodeType == LogicType.Or || NodeType == LogicType.Not) {
				Children = reader.ReadList<ProtoQuestLogicNode>();
			} else if (NodeType == LogicType.Counter) {
				CounterToComplete = reader.ReadString();
			} else if (NodeType == LogicType.Quest) {
				QuestToCompleteId = reader.Read<ProtoId>();
			} else if (NodeType == LogicType.Building) {
				mUnitFamily = reader.ReadString();
				mUnitLevel = reader.Read7BitEncodedInt32();
				mUnitCount = reader.Read7BitEncodedInt32();
			} else if (NodeType == LogicType.PlayerLevel) {
				mPlayerLevel = reader.Read7BitEncodedInt32();
			} else if (NodeType == LogicType.ResourceAmount) {
				ResourceType = reader.ReadRTSResource();
				mUnitCount = reader.Read7BitEncodedInt32();
			} else if (NodeType == LogicType.UnitUnlocked) {
				UnitUnlockedCardId = reader.Read<ProtoId>();
			} else if (NodeType == LogicType.TrainedUnits) {
				mUnitFamily = reader.ReadString();
				mUnitLevel = reader.Read7BitEncodedInt32();
				mUnitCount = reader.Read7BitEncodedInt32();
			} else if (NodeType == LogicType.UXDialogClosed || NodeType == LogicType.UXDialogOpen || NodeType == LogicType.God) {
				mStringData = reader.ReadString();

			} else if (NodeType == LogicType.CardSocketed) {
				mUnitFamily = reader.ReadString();
			} else if (NodeType == LogicType.TimeElapsed) {
				mTimeElapsed = reader.Read<FixedPointNumber>();
			} else if (NodeType == LogicType.GodLocked) {
				mLockedGod = reader.Read(mLockedGod);
			}
			

			// Replaces the counter value that the constructor assigned, so the UID matches the
			// stored data.
			UID = reader.Read7BitEncodedInt32();
		}

		/// <summary>
		/// Nodes created after a reset start again at UID 1, so they can repeat UIDs used by
		/// earlier nodes.
		/// </summary>
		public static void ResetUID() {
			sUID = 1;
		}
	}
}
