/*
 * Queues toaster popups in a static singly linked list and lets them onto the screen from Update.
 * PushToaster builds an inactive toaster, and AddToaster either appends it or merges it into a
 * queued toaster with the same text. Each frame the list is walked: a finished head is dropped,
 * and idle toasters are sent in while the active count is under the allowed count. A leaving
 * toaster calls ShiftToastersAboveSlotX, which lowers the count and moves toasters in higher slots
 * up one row.
 */
using System.Collections.Generic;
using UnityEngine;

public class ToasterManager : MonoBehaviour
{
	private class ToasterList
	{
		public ToasterMessage flyIn;

		public object message;

		public ToasterList nextMessage;
	}

	/// <summary>
	/// Static, so every ToasterManager instance reads and changes the same queue.
	/// </summary>
	private static ToasterList mToasterList;

	private static ToasterList mWaitingToasters;

	private static int mNumAllowedToasters;

	public static int mNumActiveToasters;

	private int mShift;

	private int whereStartShift = -1;

	public int NumActiveToasters => mNumActiveToasters;

	private void Start()
	{
		mNumAllowedToasters = 1;
		mNumActiveToasters = 0;
		ToasterMessage.slotOneEmpty = true;
	}

	public void PushToaster(GameObject container, object messageData)
	{
		ToasterMessage toaster = ToasterMessage.GetToaster(EVVONEX.Anvil.Anvil.ActiveUX, container);
		AddToaster(toaster, messageData);
	}

	private void Update()
	{
		UpdateToasters();
	}

	private void UpdateToasters()
	{
		int index = 0;
		whereStartShift = -1;
		ToasterList toasterList = mToasterList;
		if (mToasterList == null)
		{
			return;
		}
		// Removal only advances the head, so finished nodes behind it stay in the list until they
		// reach the front.
		if (mToasterList.flyIn == null || ((mToasterList.flyIn.finished && !mToasterList.flyIn.active) || mToasterList.flyIn.transform.parent == null))
		{
			mToasterList = mToasterList.nextMessage;
			if (whereStartShift == -1)
			{
				whereStartShift = 0;
			}
			mShift++;
		}
		else if (!mToasterList.flyIn.active && !mToasterList.flyIn.finished)
		{
			// An idle head is sent in without checking mNumAllowedToasters, and it takes the slot
			// equal to the current active count.
			mToasterList.flyIn.SendToaster(mToasterList.message, mNumActiveToasters);
			mNumActiveToasters++;
		}
		// The walk looks one node ahead, so the head is never examined here. With a limit of 1 and
		// one toaster showing, later toasters wait until the count drops.
		while (toasterList != null && toasterList.nextMessage != null)
		{
			if (!toasterList.nextMessage.flyIn.active && !toasterList.nextMessage.flyIn.finished && mNumActiveToasters < mNumAllowedToasters)
			{
				toasterList.nextMessage.flyIn.SendToaster(toasterList.nextMessage.message, mNumActiveToasters);
				mNumActiveToasters++;
			}
			else if (!toasterList.nextMessage.flyIn.active && toasterList.nextMessage.flyIn.finished)
			{
				if (whereStartShift == -1)
				{
					whereStartShift = index;
				}
				mShift++;
			}
			toasterList = toasterList.nextMessage;
			index++;
		}
	}

	public bool ContainsToaster(string text)
	{
		ToasterList toasterList = mToasterList;
		if (mToasterList != null)
		{
			for (; toasterList != null; toasterList = toasterList.nextMessage)
			{
				// Every queued message is cast to MessageData. The match is exact, and finished
				// nodes that have not yet been removed still match.
				if (((ToasterMessage.MessageData)toasterList.message).text.Equals(text))
				{
					return true;
				}
			}
		}
		return false;
	}

	public void ShiftToasters(int slots)
	{
		ToasterList toasterList = mToasterList;
		// The walk stops at the first node without a toaster. shiftUp moves a toaster at most one
		// row per call, whatever slots is.
		while (toasterList != null && toasterList.flyIn != null)
		{
			toasterList.flyIn.mShift = slots;
			toasterList.flyIn.shiftUp();
			toasterList = toasterList.nextMessage;
		}
		ToasterMessage.slotOneEmpty = false;
	}

	public void ShiftToastersAboveSlotX(int x)
	{
		// Removing slot 0 moves the toaster in slot 1 to slot 0, slot 2 to slot 1, and so on.
		mNumActiveToasters--;
		for (ToasterList toasterList = mToasterList; toasterList != null; toasterList = toasterList.nextMessage)
		{
			if (toasterList.flyIn != null && toasterList.flyIn.mSlot > x)
			{
				toasterList.flyIn.mShift = 1;
				toasterList.flyIn.shiftUp();
			}
		}
	}

	public void Clear(Transform dialog)
	{
		List<ToasterMessage> toasters = new List<ToasterMessage>();
		// Inactive children are counted too. Only the active ones lower mNumActiveToasters.
		dialog.GetComponentsInChildren(includeInactive: true, toasters);
		for (int i = 0; i < toasters.Count; i++)
		{
			if (toasters[i].active)
			{
				mNumActiveToasters--;
			}
			// DeactivateNoShifting does not call back into this manager, so the count is adjusted
			// here instead.
			toasters[i].DeactivateNoShifting();
		}
	}

	private void AddToaster(ToasterMessage toaster, object messageData)
	{
		if (mToasterList == null)
		{
			mToasterList = new ToasterList
			{
				flyIn = toaster,
				message = messageData,
				nextMessage = null
			};
			return;
		}
		ToasterList toasterList = mToasterList;
		// The loop checks every node but the last, and the block after it checks the last, so the
		// whole queue is searched before appending. With A and B queued, pushing B again updates B
		// and destroys the new toaster.
		while (toasterList.nextMessage != null)
		{
			// A message whose text matches one already queued and not finished is merged. Its data
			// replaces the old data, which also resets the timer stored in lengthOfMessage, and the
			// new toaster is not queued.
			if (toasterList.flyIn != null && !toasterList.flyIn.finished && ((ToasterMessage.MessageData)toasterList.message).text.Equals(((ToasterMessage.MessageData)messageData).text))
			{
				toasterList.message = messageData;
				if (toasterList.flyIn.active)
				{
					toasterList.flyIn.RefreshToaster(messageData);
				}
				Destroy(toaster.gameObject);
				return;
			}
			toasterList = toasterList.nextMessage;
		}
		if (toasterList.flyIn != null && !toasterList.flyIn.finished && ((ToasterMessage.MessageData)toasterList.message).text.Equals(((ToasterMessage.MessageData)messageData).text))
		{
			toasterList.message = messageData;
			if (toasterList.flyIn.active)
			{
				toasterList.flyIn.RefreshToaster(messageData);
			}
			Destroy(toaster.gameObject);
		}
		else
		{
			toasterList.nextMessage = new ToasterList
			{
				flyIn = toaster,
				message = messageData,
				nextMessage = null
			};
		}
	}

	private void RemoveToaster()
	{
	}
}
