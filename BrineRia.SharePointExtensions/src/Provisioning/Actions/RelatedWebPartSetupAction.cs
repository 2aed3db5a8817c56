/*
 * Adds or finds a web part through WebPartSetupAction and then, in the ConfigureWebPart hook,
 * connects it as the consumer of the first web part on the page that supports related-form
 * connections. The source part's row ID reaches the consumer as a filter on a lookup field of the
 * consumer's list. That field is either named by RelatedField or found by scanning for a lookup
 * that targets the source list. Before connecting, it looks for an existing provider-to-consumer
 * connection between the same two parts, so running the action again does not add a second
 * connection.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using BrineRia.Common.Logging;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Related WebPart
    /// </summary>
    [SetupAction("RelatedWebPart")]
    public sealed class RelatedWebPartSetupAction : WebPartSetupAction
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(RelatedWebPartSetupAction));

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RelatedWebPartSetupAction()
            : base("RelatedWebPart") {
        }
        #endregion

		#region Public Properties

		/// <summary>
		/// Field name resolved by ItemUtility.GetField on the consumer's list. When it evaluates to
		/// null or empty, GetRelatedField instead picks the first lookup field in that list whose
		/// lookup list is the source web part's list.
		/// </summary>
		public SetupProperty RelatedField {
			get;
			set;
		}

		#endregion

		#region Protected Methods

		protected override SetupActionResult ConfigureWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart) {
            // The found part becomes the provider and the web part handled by this action becomes
            // the consumer, in that order for both the connection check and the new connection.
            WebPart foundRelatedWebpart = FindRelatedWebpart(ctx, wpm);
			// With no suitable provider on the page, this only warns and returns null;
			// WebPartSetupAction still goes on to run the subactions on the web part.
			if (foundRelatedWebpart == null) {
				ctx.Log.Warn("Can not find a webpart to related");
                return null;
			}
			// A false result means the connection already exists and nothing was changed; true is
			// returned only after a connection is added.
			if (this.AreWebPartsConnected(ctx, wpm, foundRelatedWebpart, webpart)) {
				return SetupActionResult.Create(false);
			}
			this.AddRelated(ctx, wpm, foundRelatedWebpart, webpart);
            return SetupActionResult.Create(true);
		}

		#endregion

		#region Private Methods

        /// <summary>
        /// Try to find current webpart for source webpart
        /// </summary>
        /// <param name="ctx"><see cref="SetupContext"/></param>
        /// <param name="wpm"><see cref="SPLimitedWebPartManager"/></param>
        /// <returns><see cref="WebPart"/></returns>
		private WebPart FindRelatedWebpart(SetupContext ctx, SPLimitedWebPartManager wpm) {
			WebPart foundWebPart = null;
			// The first qualifying part in the manager's order wins; later parts that also support
			// related connections are never considered.
			foreach (WebPart wp in wpm.WebParts) {
				IRelatedFormWebPart relatedPart = wp as IRelatedFormWebPart;
				if (relatedPart != null && relatedPart.SupportsRelatedWebPartConnections) {
					foundWebPart = wp;
					break;
				}
			}
			return foundWebPart;
		}

		private void AddRelated(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart sourceWebPart, WebPart relatedWebPart) {
            SPWeb web = null;
			// Both lists are resolved from the list IDs the two web parts are bound to, and both
			// are looked up in ctx.Web's list collection.
			Guid sourceWebPartListId = WebPartUtility.GetListId(sourceWebPart);
			Guid relatedWebPartListId = WebPartUtility.GetListId(relatedWebPart);
            SPList sourceList = ctx.Web.Lists[sourceWebPartListId];
            SPList relatedList = ctx.Web.Lists[relatedWebPartListId];

            try {
                SPField relatedField = GetRelatedField(ctx, sourceList, relatedList);
                ConnectRelatedWebPartWithSource(ctx, wpm, sourceWebPart, relatedWebPart, relatedField);
            } finally {
                if (web != null) {
                    web.Dispose();
                }
            }
        }

        /// <summary>
        /// Get related field
        /// </summary>
        /// <param name="ctx"><see cref="SetupContext"/></param>
        /// <param name="sourceList"><see cref="SPList"/></param>
        /// <param name="relatedList"><see cref="SPList"/></param>
        /// <returns></returns>
        private SPField GetRelatedField(SetupContext ctx, SPList sourceList, SPList relatedList) {
            SPField relatedField = null;
            string relatedFieldName = ctx.Eval(this.RelatedField);
            if (String.IsNullOrEmpty(relatedFieldName)) {
                // Example: if the consumer's Tasks list has a lookup field Project that points at
                // the source Projects list, Project is chosen; lookups to any other list are
                // skipped.
                foreach (SPField field in relatedList.Fields) {
                    if (field is SPFieldLookup && SharePointUtility.GetLookupListId((SPFieldLookup)field) == sourceList.ID) {
                        relatedField = field;
                        break;
                    }
                }
            } else {
                relatedField = ItemUtility.GetField(relatedList, relatedFieldName);
            }
            return relatedField;
        }

		private bool AreWebPartsConnected(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart sourceWebPart, WebPart relatedWebPart) {
			string sourceWebPartId = sourceWebPart.ID;
			String relatedPartId = relatedWebPart.ID;
			bool connected = false;
			try {
				foreach (SPWebPartConnection connection in wpm.SPWebPartConnections) {
                    // A connection counts only in the provider-to-consumer direction, with IDs
                    // compared ignoring case; any exception while reading the connections is
                    // treated as "not connected".
                    if (String.Equals(connection.ProviderID, sourceWebPartId, StringComparison.OrdinalIgnoreCase) &&
                        String.Equals(connection.ConsumerID, relatedPartId, StringComparison.OrdinalIgnoreCase))
                    {
						connected = true;
						break;
					}
				}
			} catch (Exception) {
			}
			return connected;
		}

        /// <summary>
        /// Connect two Web Parts together to share the row data via field filtering. The first
        /// Web Part takes on the role of the data source and the second Web Part takes on the
        /// role of the data consumer.  The field is defined as a property in the second Web Part.
        /// </summary>
        private void ConnectRelatedWebPartWithSource(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart sourceWebPart, WebPart relatedWebPart, SPField relatedField) {
            #region Configure the filtering between the two web parts:
            // The transformer maps the provider's "ID" column to the consumer field's internal
            // name. So selecting source item 7 filters the consumer to rows whose lookup value is
            // 7.
            SPRowToParametersTransformer transformer = new SPRowToParametersTransformer();
            transformer.ProviderFieldNames = new String[] { "ID" };
            transformer.ConsumerFieldNames = new String[] { relatedField.InternalName };
            #endregion

            #region Get the connection points for the two web parts from the list of
            // all possible connection points.
            ProviderConnectionPoint providerConnectionPoint = GetProviderPartConnectionPoint(wpm, sourceWebPart);
            ConsumerConnectionPoint consumerConnectionPoint = GetRelatedPartConsumerConnectionPoint(wpm, relatedWebPart);
            #endregion

            #region Connect the two web parts:
            wpm.SPConnectWebParts(sourceWebPart, providerConnectionPoint,
                relatedWebPart, consumerConnectionPoint, transformer);
           #endregion
        }

        /// <summary>
        /// Supporting function:
        ///    Returns the ProviderPart connection point from the given webpart manager.
        /// </summary>
        private static ProviderConnectionPoint GetProviderPartConnectionPoint(SPLimitedWebPartManager webpartmanager, WebPart part) {
            Type t = typeof(IWebPartRow);
            // Picks the first provider point that exposes IWebPartRow, or null if the part has
            // none.
            foreach (ProviderConnectionPoint c in webpartmanager.GetProviderConnectionPoints(part)) {
                if (c.InterfaceType == t) {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Supporting function:
        ///    Returns the ConsumerPart connection point from the given webpart manager.
        /// </summary>
        private static ConsumerConnectionPoint GetRelatedPartConsumerConnectionPoint(SPLimitedWebPartManager webpartmanager, WebPart part) {
            Type t = typeof(IWebPartParameters);
            // The consumer point must both use IWebPartParameters and carry the ID "DFWP Filter
            // Consumer ID"; the first such point is returned, otherwise null.
            foreach (ConsumerConnectionPoint c in webpartmanager.GetConsumerConnectionPoints(part)) {
                if ((c.InterfaceType == t) && (c.ID == "DFWP Filter Consumer ID"))  {
                    return c;
                }
            }
            return null;
        }
        #endregion
    }
}
