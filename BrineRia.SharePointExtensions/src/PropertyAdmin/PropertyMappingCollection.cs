/*
 * Typed list of PropertyMapping items over an ArrayList that also saves and restores them through
 * view state. Typed methods reject null, and the IList methods also reject other types, except
 * Contains, which returns false. Once tracking has started, Add makes the item track and marks it
 * fully dirty, while Insert, RemoveAt and Clear set _saveAll. SaveViewState then writes either
 * every item as a list or a Pair of changed indices and their states, and LoadViewState reads back
 * either shape.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
	public sealed class PropertyMappingCollection : IList, ICollection, IEnumerable, IStateManager
	{
		// Fields
		private ArrayList settings;
		private bool _isTrackingViewState;
		/// <summary>
		/// Switches saving to the full-list form, since index-based changes would no longer line up
		/// after items shift.
		/// </summary>
		private bool _saveAll;

		// Methods
		internal PropertyMappingCollection()
		{
			this.settings = new ArrayList();
		}

		public PropertyMapping this[int index]
		{
			get
			{
				return (PropertyMapping)this.settings[index];
			}
		}

		object IList.this[int index]
		{
			get
			{
				return this.settings[index];
			}
			set
			{
				// The cast makes a value of another type throw InvalidCastException.
				this.settings[index] = (PropertyMapping)value;
			}
		}

		public int Add(PropertyMapping item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			this.settings.Add(item);
			// While tracking, a new item tracks and is marked fully dirty so all its values are
			// saved. The returned index is Count - 1, for example 2 for a third item.
			if (this._isTrackingViewState)
			{
				((IStateManager)item).TrackViewState();
				item.SetDirty();
			}
			return (this.settings.Count - 1);
		}

		public void Clear()
		{
			this.settings.Clear();
			if (this._isTrackingViewState)
			{
				this._saveAll = true;
			}
		}

		public bool Contains(PropertyMapping item)
		{
			if (item == null)
			{
				// Null gives false here, where IndexOf throws.
				return false;
			}
			return this.settings.Contains(item);
		}

		public int IndexOf(PropertyMapping item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			return this.settings.IndexOf(item);
		}

		public void Insert(int index, PropertyMapping item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			this.settings.Insert(index, item);
			if (this._isTrackingViewState)
			{
				((IStateManager)item).TrackViewState();
				// Inserting shifts later indices, so the next save writes the whole list.
				this._saveAll = true;
			}
		}

		public void RemoveAt(int index)
		{
			this.settings.RemoveAt(index);
			if (this._isTrackingViewState)
			{
				this._saveAll = true;
			}
		}

		public void Remove(PropertyMapping item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			int index = this.IndexOf(item);
			// An item not in the list is ignored; ArrayList matches through Equals, which
			// PropertyMapping does not override, so the same instance is needed.
			if (index >= 0)
			{
				this.RemoveAt(index);
			}
		}

		public IEnumerator GetEnumerator()
		{
			return this.settings.GetEnumerator();
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int Count
		{
			get
			{
				return this.settings.Count;
			}
		}

		public void CopyTo(Array array, int index)
		{
			this.settings.CopyTo(array, index);
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot
		{
			get
			{
				return this;
			}
		}

		bool IList.IsFixedSize
		{
			get
			{
				return false;
			}
		}

		bool IList.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		int IList.Add(object item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (!(item is PropertyMapping))
			{
				throw new ArgumentException("item must be a PropertyMapping");
			}
			return this.Add((PropertyMapping)item);
		}

		void IList.Clear()
		{
			this.Clear();
		}

		bool IList.Contains(object item)
		{
			return this.Contains(item as PropertyMapping);
		}

		int IList.IndexOf(object item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (!(item is PropertyMapping))
			{
				throw new ArgumentException("item must be a PropertyMapping");
			}
			return this.IndexOf((PropertyMapping)item);
		}

		void IList.Insert(int index, object item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (!(item is PropertyMapping))
			{
				throw new ArgumentException("item must be a PropertyMapping");
			}
			this.Insert(index, (PropertyMapping)item);
		}

		void IList.Remove(object item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (!(item is PropertyMapping))
			{
				throw new ArgumentException("item must be a PropertyMapping");
			}
			this.Remove((PropertyMapping)item);
		}

		void IList.RemoveAt(int index)
		{
			this.RemoveAt(index);
		}

		bool IStateManager.IsTrackingViewState
		{
			get
			{
				return this._isTrackingViewState;
			}
		}

		void IStateManager.LoadViewState(object savedState)
		{
			if (savedState == null)
			{
				return;
			}
			// An ArrayList is the full form: the list is rebuilt with one new item per saved
			// entry, and _saveAll stays set so the next save is also full.
			if (savedState is ArrayList)
			{
				this._saveAll = true;
				ArrayList list = (ArrayList)savedState;
				this.settings = new ArrayList(list.Count);
				for (int i = 0; i < list.Count; i++)
				{
					PropertyMapping item = new PropertyMapping();
					// Added before loading, so Add makes the item track when the collection is
					// tracking.
					this.Add(item);
					((IStateManager)item).LoadViewState(list[i]);
				}
			}
			else
			{
				// Otherwise it is the delta Pair: First holds indices and Second their states in
				// the same order. An index below Count updates that item; any other appends one,
				// so First [0,3] with Count 2 updates item 0 and appends entry 3 at index 2.
				Pair pair = (Pair)savedState;
				ArrayList first = (ArrayList)pair.First;
				ArrayList second = (ArrayList)pair.Second;
				for (int j = 0; j < first.Count; j++)
				{
					int index = (int)first[j];
					if (index < this.Count)
					{
						((IStateManager)this.settings[index]).LoadViewState(second[j]);
					}
					else
					{
						PropertyMapping item = new PropertyMapping();
						this.Add(item);
						((IStateManager)item).LoadViewState(second[j]);
					}
				}
			}
		}

		void IStateManager.TrackViewState()
		{
			this._isTrackingViewState = true;
			// Items added later are made to track by Add and Insert.
			foreach (PropertyMapping settingBase in this.settings)
			{
				((IStateManager)settingBase).TrackViewState();
			}
		}

		object IStateManager.SaveViewState()
		{
			// The full form marks each item dirty so it returns all of its values; an empty
			// collection yields null.
			if (this._saveAll)
			{
				ArrayList list = new ArrayList(this.Count);
				for (int i = 0; i < this.Count; i++)
				{
					PropertyMapping setting = (PropertyMapping)this.settings[i];
					setting.SetDirty();
					list.Add(((IStateManager)setting).SaveViewState());
				}
				if (list.Count > 0)
				{
					return list;
				}
			}
			else
			{
				// Only items with saved state are listed with their index; if items 0 to 2 exist
				// and only item 1 changed, the result is Pair([1], [state of item 1]), and nothing
				// changed gives null.
				ArrayList first = new ArrayList();
				ArrayList second = new ArrayList();
				for (int j = 0; j < this.Count; j++)
				{
					PropertyMapping setting = (PropertyMapping)this.settings[j];
					object settingState = ((IStateManager)setting).SaveViewState();
					if (settingState != null)
					{
						second.Add(settingState);
						first.Add(j);
					}
				}
				if (first.Count > 0)
				{
					return new Pair(first, second);
				}
			}
			return null;
		}
	}

}
