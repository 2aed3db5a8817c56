/*
 * Creates or updates custom actions on the context list, or on the web when the context has no
 * list. A custom action is matched by its evaluated `Name`, and a new one is added when no match
 * exists. `Configure` then applies each set property and reports whether anything differs.
 * Subclasses extend `Configure` with location-specific fields, and `Update` is called only when
 * something was added or changed.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System.ComponentModel;
using System.Linq;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("UserActions")]
    public sealed class CustomUserActionsSetupAction : CompositeSetupAction
    {
        public CustomUserActionsSetupAction()
            : base("UserActions")
        {
        }

        /// <summary>
        /// Groups custom action definitions and runs them against the current context.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteSubactions(ctx);
        }
    }

    public abstract class CustomUserActionSetupAction : SetupAction
    {
        public CustomUserActionSetupAction(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        [SetupProperty(true)]
        public SetupProperty Name
        {
            get;
            set;
        }

        [Browsable(true)]
        public SetupProperty Title
        {
            get;
            set;
        }

        [Browsable(true)]
        public SetupProperty Description
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sequence.
        /// </summary>
        /// <value>The sequence.</value>
        [Browsable(true)]
        public int Sequence
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the rights.
        /// </summary>
        /// <value>The rights.</value>
        [Browsable(true)]
        public string Rights
        {
            get;
            set;
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SPList list = ctx.GetSubobject<SPList>();
            SPUserCustomActionCollection actions;
            // A list in the context takes priority, so the same definition targets the list or the
            // web depending on where it runs.
            if (list != null)
            {
                actions = list.UserCustomActions;
            }
            else
            {
                actions = web.UserCustomActions;
            }

            string name = ctx.Eval(Name);

            bool changed = false;
            // Matching is by exact name. With duplicate names only the first is updated; with no
            // match a new action is added and named, which counts as a change.
            var ca = actions.FirstOrDefault(c => c.Name == name);
            if (ca == null)
            {
                ca = actions.Add();
                ca.Name = name;
                changed = true;
            }

            // `Configure` runs for new and existing actions alike, so a new action gets every
            // configured property before its first save.
            if (Configure(ctx, ca))
            {
                changed = true;
            }

            if (changed)
            {
                ca.Update();
            }

            return SetupActionResult.Create(changed);
        }

        /// <summary>
        /// Each optional property is applied only when set, so unset ones keep whatever the stored
        /// action already has. A `Sequence` of 0, the int default, is treated as unset. `Rights` is
        /// parsed from text by `PermissionUtility` before the comparison.
        /// </summary>
        protected virtual bool Configure(SetupContext ctx, SPUserCustomAction ca)
        {
            bool changed = false;

            if (Title != null)
            {
                var newTitle = ctx.Eval(Title);
                if (ca.Title != newTitle)
                {
                    ca.Title = newTitle;
                    changed = true;
                }
            }

            if (Description != null)
            {
                var newDescr = ctx.Eval(Description);
                if (ca.Description != newDescr)
                {
                    ca.Description = newDescr;
                    changed = true;
                }
            }

            if (Sequence > 0 && ca.Sequence != Sequence)
            {
                ca.Sequence = Sequence;
                changed = true;
            }

            if (Rights != null)
            {
                var newRights = PermissionUtility.ParsePermissions(Rights);
                if (ca.Rights != newRights)
                {
                    ca.Rights = newRights;
                    changed = true;
                }
            }

            return changed;
        }
    }

    [SetupAction("UserAction")]
    public sealed class GeneralCustomUserActionSetupAction : CustomUserActionSetupAction
    {
        public GeneralCustomUserActionSetupAction()
            : base("UserAction")
        {
        }

        [SetupProperty(true)]
        [Browsable(true)]
        public string Location
        {
            get;
            set;
        }

        [SetupProperty(true)]
        [Browsable(true)]
        public string Group
        {
            get;
            set;
        }

        [Browsable(true)]
        public SetupProperty ImageUrl
        {
            get;
            set;
        }

        [SetupProperty(false)]
        [Browsable(true)]
        public SetupProperty Url
        {
            get;
            set;
        }

        protected override bool Configure(SetupContext ctx, SPUserCustomAction ca)
        {
            bool changed = base.Configure(ctx, ca);

            // `Location` is compared and assigned without a null check, so a null `Location` also
            // replaces the stored one.
            if (ca.Location != Location)
            {
                ca.Location = Location;
                changed = true;
            }

            if (Group != null)
            {
                var newGroup = ctx.Eval(Group);
                if (ca.Group != newGroup)
                {
                    ca.Group = newGroup;
                    changed = true;
                }
            }

            if (Url != null)
            {
                var newUrl = ctx.Eval(Url);
                if (ca.Url != newUrl)
                {
                    ca.Url = newUrl;
                    changed = true;
                }
            }

            if (ImageUrl != null)
            {
                var newImageUrl = ctx.Eval(ImageUrl);
                if (ca.ImageUrl != newImageUrl)
                {
                    ca.ImageUrl = newImageUrl;
                    changed = true;
                }
            }

            return changed;
        }
    }

    [SetupAction("RibbonUserAction")]
    public sealed class RibbonCustomUserActionSetupAction : CustomUserActionSetupAction
    {
        /// <summary>
        /// Fixed location written to every action this class configures.
        /// </summary>
        private const string Location = "CommandUI.Ribbon";

        public RibbonCustomUserActionSetupAction()
            : base("RibbonUserAction")
        {
        }

        [Browsable(true)]
        [SetupProperty(true)]
        public SetupProperty CommandUI
        {
            get;
            set;
        }

        protected override bool Configure(SetupContext ctx, SPUserCustomAction ca)
        {
            var changed = base.Configure(ctx, ca);

            if (ca.Location != Location)
            {
                ca.Location = Location;
                changed = true;
            }
            // `CommandUI` is evaluated and compared on every run, without the null check used for
            // the optional properties.
            var newVal = ctx.Eval(CommandUI);
            if (ca.CommandUIExtension != newVal)
            {
                ca.CommandUIExtension = newVal;
                changed = true;
            }

            return changed;
        }
    }

    [SetupAction("ScriptLinkUserAction")]
    public sealed class ScriptLinkCustomUserActionSetupAction : CustomUserActionSetupAction
    {
        /// <summary>
        /// Fixed location written to every action this class configures.
        /// </summary>
        private const string Location = "ScriptLink";

        public ScriptLinkCustomUserActionSetupAction()
            : base("ScriptLinkUserAction")
        {
        }

        [Browsable(true)]
        [SetupProperty(false)]
        public SetupProperty ScriptSrc
        {
            get;
            set;
        }

        [SetupProperty(false)]
        [Browsable(true)]
        public SetupProperty ScriptBlock
        {
            get;
            set;
        }

        protected override bool Configure(SetupContext ctx, SPUserCustomAction ca)
        {
            bool changed = base.Configure(ctx, ca);

            if (ca.Location != Location)
            {
                ca.Location = Location;
                changed = true;
            }

            // `ScriptSrc` and `ScriptBlock` are each optional and applied independently; an unset
            // one keeps the stored value.
            if (ScriptSrc != null)
            {
                var newVal = ctx.Eval(ScriptSrc);
                if (ca.ScriptSrc != newVal)
                {
                    ca.ScriptSrc = newVal;
                    changed = true;
                }
            }

            if (ScriptBlock != null)
            {
                var newVal = ctx.Eval(ScriptBlock);
                if (ca.ScriptBlock != newVal)
                {
                    ca.ScriptBlock = newVal;
                    changed = true;
                }
            }

            return changed;
        }
    }
}
