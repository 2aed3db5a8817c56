/*
 * Holds one mapping from an input control ID to a property name, plus an Encryption string and an
 * IsRemoveEmpty flag, and takes part in view state through IStateManager. The three string
 * properties live in a lazily created StateBag and read as empty when unset, while IsRemoveEmpty
 * is a plain field. PropertyMappingCollection drives TrackViewState, SetDirty, SaveViewState and
 * LoadViewState on each item.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
	/// <summary>
	/// Markup for a mapping is parsed with PropertyMappingControlBuilder; ExpandableObjectConverter
	/// lets the property grid expand the item.
	/// </summary>
	[ControlBuilder(typeof(PropertyMappingControlBuilder))]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class PropertyMapping : IStateManager
	{
		private bool _isTrackingViewState;
		/// <summary>
		/// Kept outside the StateBag, so it is not part of this item's saved view state.
		/// </summary>
		private bool m_isRemoveEmpty = false;
		public PropertyMapping()
		{
		}

		[NotifyParentProperty(true)]
		public string InputControl
		{
			get
			{
				// A missing key reads as the empty string, so callers never get null.
				string str = (string)this.ViewState["InputControl"];
				if (str != null)
				{
					return str;
				}
				return string.Empty;
			}
			set
			{
				this.ViewState["InputControl"] = value;
			}
		}

		[NotifyParentProperty(true)]
		public string Property
		{
			get
			{
				string str = (string)this.ViewState["Property"];
				if (str != null)
				{
					return str;
				}
				return string.Empty;
			}
			set
			{
				this.ViewState["Property"] = value;
			}
		}

		[NotifyParentProperty(true)]
		public bool IsRemoveEmpty
		{
			get
			{
				return m_isRemoveEmpty;
			}
			set
			{
				m_isRemoveEmpty = value;
			}
		}
		
		[NotifyParentProperty(true)]
		public string Encryption
		{
			get
			{
				string str = (string)this.ViewState["Encryption"];
				if (str != null)
				{
					return str;
				}
				return string.Empty;
			}
			set
			{
				this.ViewState["Encryption"] = value;
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected StateBag ViewState
		{
			get
			{
				// StateBag(false) keeps keys case-sensitive. A bag made after TrackViewState
				// starts tracking at once, so later values are recorded as changes.
				if (this._viewState == null)
				{
					this._viewState = new StateBag(false);
					if (this._isTrackingViewState)
					{
						((IStateManager)this._viewState).TrackViewState();
					}
				}
				return this._viewState;
			}
		}
		private StateBag _viewState;


		/// <summary>
		/// Marks every stored key dirty so the next save writes all values, not just those changed
		/// since tracking began; with no StateBag there is nothing to mark.
		/// </summary>
		internal void SetDirty()
		{
			if (_viewState != null)
			{
				ICollection keys = _viewState.Keys;
				foreach (String key in keys)
				{
					_viewState.SetItemDirty(key, true);
				}
			}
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
			if (savedState != null)
			{
				((IStateManager)this.ViewState).LoadViewState(savedState);
			}
		}

		/// <summary>
		/// Null when no value was ever set, which the collection treats as an unchanged item.
		/// </summary>
		object IStateManager.SaveViewState()
		{
			if (this._viewState != null)
			{
				return ((IStateManager)this._viewState).SaveViewState();
			}
			return null;
		}

		void IStateManager.TrackViewState()
		{
			// The flag is set even without a StateBag, so the getter makes a later bag track.
			this._isTrackingViewState = true;
			if (this._viewState != null)
			{
				((IStateManager)this._viewState).TrackViewState();
			}
		}
	}

}
