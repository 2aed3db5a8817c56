/*
 * Finds, creates, updates and deletes navigation nodes in a node collection taken from the setup
 * context. The base class matches a node by Id, title or url and returns the first node that fits
 * any of them. NavigationNode creates a missing node at a position or updates an existing one,
 * sets its title directly or as localized resources, and then runs nested actions with the node's
 * Children as context object, so nested node actions build a tree. NavigationNode-Remove deletes
 * the first matching node.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class BaseNavigationNodesSetupAction : CompositeSetupAction
    {
        protected BaseNavigationNodesSetupAction()
        {
        }

        protected BaseNavigationNodesSetupAction(string name) : base(name)
        {
        }

        #region Id

        /// <summary>
        /// Property used as a filter for navigation node, which is the Id of the node.
        /// </summary>
        public int Id { get; set; }

        #endregion

        #region Title

        /// <summary>
        /// Property used as a filter for navigation node, which is the Title of the node.
        /// May be omitted.
        /// </summary>
        [Browsable(true)]
        public SetupProperty Title { get; set; }

        #endregion

        #region Url

        /// <summary>
        /// Property used as a filter for navigation node, which is the Url of the node.
        /// May be omitted.
        /// </summary>
        [Browsable(true)]
        public SetupProperty Url { get; set; }

        #endregion

        /// <summary>
        /// Evaluates Title and Url as given, without the prefix resolution that NavigationNode
        /// applies to the url.
        /// </summary>
        protected SPNavigationNode TryGetNode(SetupContext ctx, SPNavigationNodeCollection nodes)
        {
            string title = SetupProperty.GetValue<string>(Title, ctx);
            string url = SetupProperty.GetValue<string>(Url, ctx);

            return TryGetNode(ctx, nodes, title, url);
        }

        protected SPNavigationNode TryGetNode(SetupContext ctx, SPNavigationNodeCollection nodes, string title, string url)
        {
            SPNavigationNode node = null;

            if (nodes == null)
            {
                return node;
            }

            // Each node is tested in collection order for Id, then title, then url, and the first
            // node matching any of them wins. Example: with nodes A (Id 5, "Home") and B (Id 7),
            // Id=7 and Title="Home" return A. Title and url are compared exactly, with case.
            foreach (SPNavigationNode n in nodes)
            {
                if (Id > 0 && n.Id == Id)
                {
                    node = n;
                    break;
                }
                if (title != null && n.Title == title)
                {
                    node = n;
                    break;
                }
                if (url != null && n.Url == url)
                {
                    node = n;
                    break;
                }
            }

            return node;
        }
    }

    [SetupAction("NavigationNode")]
    public sealed class NavigationNodeSetupAction : BaseNavigationNodesSetupAction
    {
        public NavigationNodeSetupAction()
            : base("NavigationNode")
        {
            // A default of -1 adds new nodes as last.
            this.Position = -1;
        }

        #region Cultures

        /// <summary>
        /// Optional. Used to specify cultures to set a title in multiple languages with one action.
        /// A comma-separated lis of language codes, or '*' to indicate all languages supported, or no value to indicate
        /// the current web language.
        /// </summary>
        /// <example>Cultures="it-IT,en-US,es-ES"</example>
        public string Cultures { get; set; }

        #endregion

        #region Position

        /// <summary>
        /// Number of position among its sibilings. If omitted, node will be added as last of its siblings;
        /// 0 means first, -1 means last. It is evaluated only if the navigation has to be created, not if it already exists.
        /// </summary>
        public int Position { get; set; }

        #endregion

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPNavigationNodeCollection nodes = ctx.GetSubobject<SPNavigationNodeCollection>();

            string title = SetupProperty.GetValue<string>(Title, ctx);
            string url = SetupProperty.GetValue<string>(Url, ctx);
            // The url is resolved before the lookup, so matching and any later assignment use the
            // resolved form.
            if (url != null)
            {
                url = SharePointUtility.ResolvePrefixedUrl(ctx.Web, url);
            }

            SPNavigationNode node = TryGetNode(ctx, nodes, title, url);

            if (node == null)
            {
                node = new SPNavigationNode(title, url);

                // Position is zero-based. With 4 nodes, Position 2 inserts after nodes[1], making
                // the node the third; Position 4 or more adds it last; 0 adds it first; a negative
                // value adds it last.
                if (Position > 0)
                {
                    if (Position < nodes.Count)
                    {
                        SPNavigationNode afterNode = nodes[Position - 1];
                        node = nodes.Add(node, afterNode);
                        ctx.Log.Info($"Added navigation {title} after {afterNode.Title}");
                    }
                    else
                    {
                        node = nodes.AddAsLast(node);
                        ctx.Log.Info($"Added navigation {title} as last ({Position})");
                    }
                }
                else if (Position == 0)
                {
                    node = nodes.AddAsFirst(node);
                    ctx.Log.Info($"Added navigation {title} as first");
                }
                else
                {
                    node = nodes.AddAsLast(node);
                    ctx.Log.Info($"Added navigation {title} as last");
                }

                // A newly added node is updated only when UpdateTitle reports a change.
                bool modified = UpdateTitle(ctx, node);

                if (modified)
                {
                    node.Update();
                    ctx.Log.Info($"Updated navigation {title} ");
                }
            }
            else
            {
                bool modified = false;
                // For an existing node, title and url are overwritten only when given and
                // different; position is not touched.
                if (title != null && node.Title != title)
                {
                    node.Title = title;
                    modified = true;
                }
                if (url != null && node.Url != url)
                {
                    node.Url = url;
                    modified = true;
                }
                // Localized titles are updated only when a Title property was given.
                if (Title != null)
                {
                    modified |= UpdateTitle(ctx, node);
                }

                if (modified)
                {
                    node.Update();
                    ctx.Log.Info($"Updated navigation {title} ");
                }
            }

            // Nested actions get the node's Children collection, which lets nested NavigationNode
            // actions create subnodes under this node.
            return ExecuteSubactionsForObject(new SetupContext(ctx, null, node), node.Children);
        }

        /// <summary>
        /// Returns whether the title changed; the lambda assigns the captured flag in web-culture
        /// mode.
        /// </summary>
        private bool UpdateTitle(SetupContext ctx, SPNavigationNode node)
        {
            bool changed = false;
            if (CultureUtilityEx.UseWebCulture(Cultures))
            {
                CultureUtilityEx.RunWithWebCulture(ctx, () =>
                {
                    if (Title != null)
                    {
                        string title = ctx.Eval(Title);
                        if (node.Title != title)
                        {
                            node.Title = title;
                            changed = true;
                        }
                    }
                });
            }
            else
            {
                // The raw Cultures string is passed on and resolved into languages by
                // CultureUtilityEx.
                changed = CultureUtilityEx.UpdateUserResource(ctx, Title, node.TitleResource, Cultures);
            }
            return changed;
        }
    }

    [SetupAction("NavigationNode-Remove")]
    public sealed class RemoveNavigationNodesSetupAction : BaseNavigationNodesSetupAction
    {
        /// <summary>
        /// No name is passed to the base class, unlike NavigationNode.
        /// </summary>
        public RemoveNavigationNodesSetupAction()
        {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPNavigationNodeCollection nodes = ctx.GetSubobject<SPNavigationNodeCollection>();

            string title = SetupProperty.GetValue<string>(Title, ctx);
            string url = SetupProperty.GetValue<string>(Url, ctx);

            // The url is resolved even when Url is omitted.
            url = SharePointUtility.ResolvePrefixedUrl(ctx.Web, url);

            SPNavigationNode node = TryGetNode(ctx, nodes, title, url);

            if (node == null)
            {
                // A node that is not found is reported as NoChange; only the first match is
                // deleted.
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }
            nodes.Delete(node);
            return SetupActionResult.Create(SetupResultLevel.Success);
        }
    }
}
