/*
 * Creates, updates or deletes a field in a field collection supplied by a subclass, and then runs
 * child actions against that field. ExecuteLoop picks deletion when Delete is set. Otherwise it
 * looks the field up by Id or Name, creates it through one of several strategies when it is
 * missing, or reconciles its required, hidden, title, group, lookup and format settings when it
 * exists. Virtual hooks let subclasses supply, adjust or veto work around creation, update and
 * removal. After child actions have run, a single SPField.Update persists everything, unless a
 * creation hook asks for it to be skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class FieldCompositeSetupAction : CompositeSetupAction
    {

        /// <summary>
        /// Subclasses decide where fields live. The collection's List property, which is null for a
        /// web collection, drives the list-or-web choices made throughout.
        /// </summary>
        protected abstract SPFieldCollection GetFields(SetupContext ctx);


        public FieldCompositeSetupAction(string name)
            : base(name)
        {

        }

        /// <summary>
        /// Guid.Empty means unset. A non-empty Id takes precedence over Name both when finding the
        /// field and when choosing the creation path.
        /// </summary>
        public Guid Id { get; set; }

        public SetupProperty Name { get; set; }

        public SetupProperty Title { get; set; }

        public SetupProperty Group { get; set; }

        /// <summary>
        /// A plain string parsed as an SPFieldType name when a basic or Id-based field is built;
        /// "LookupMulti" also marks a lookup as allowing several values.
        /// </summary>
        public string Type { get; set; }

        public SetupProperty LookupList { get; set; }

        public SetupProperty LookupField { get; set; }

        public SetupProperty LookupWeb { get; set; }

        public SetupProperty Schema { get; set; }

        public SetupProperty Format { get; set; }

        /// <summary>
        /// Null leaves Required untouched on update. The basic, lookup and Id-based creation paths
        /// then pass false.
        /// </summary>
        public bool? Mandatory { get; set; }

        public bool? Hidden { get; set; }

        /// <summary>
        /// When null, the final Update pushes changes to lists only for a site field, that is, one
        /// with no parent list.
        /// </summary>
        public bool? PushChanges { get; set; }

        /// <summary>
        /// When true, the action only removes the field: no other property is applied and no child
        /// actions run.
        /// </summary>
        public bool Delete { get; set; }

        #region SetupAction Execution

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPFieldCollection c = GetFields(ctx);
            SetupActionResult r;
            
            if (Delete)
            {
                r = ProcessRemoveField(ctx, c);
            }
            else
            {
                r = ProcessAddField(ctx, c);
            }

            return r;

        }

        /// <summary>
        /// Hook run before a missing field is created. Returning true with field left null lets the
        /// normal creation path run. Returning false skips it, and whatever field the hook hands
        /// back is then treated as the result.
        /// </summary>
        protected virtual bool BeforeAddField(SetupContext ctx, out SPField field)
        {
            field = null;
            return true;
        }

        /// <summary>
        /// Returns true if modifications have been applied to the field
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        protected virtual bool AfterCreateField(SetupContext ctx, SPField field)
        {
            return false;
        }

        /// <summary>
        /// Returns true if modifications have been applied to the field
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        protected virtual bool AfterUpdateField(SetupContext ctx, SPField field)
        {
            return false;
        }

        /// <summary>
        /// Hook run before a delete. Returning false keeps the field, and changed is reported as
        /// the hook set it.
        /// </summary>
        protected virtual bool BeforeRemoveField(SetupContext ctx, SPField field, out bool changed)
        {
            changed = false;
            return true;
        }


        /// <summary>
        /// Result levels: creating a field yields Success, a vetoed creation that hands back no
        /// field yields NoChange, and an update yields Success only if some setting differed.
        /// </summary>
        SetupActionResult ProcessAddField(SetupContext ctx, SPFieldCollection fields)
        {

            SPWeb web = ctx.Web;
            string listName = fields.List != null ? fields.List.Title : web.Title;
            bool epushed = false;

            SetupActionResult result = null;

            SPField listfield = TryGetField(ctx, fields);

            if (listfield == null)
            {
                // Field need to be created

                if (BeforeAddField(ctx, out listfield))
                {

                    // CreateField returns an internal name, and the field is re-read from the
                    // collection under that name so the settings below go to the field object this
                    // collection holds.
                    string fieldName = CreateField(ctx, fields);
                    listfield = fields.GetFieldByInternalName(fieldName);

                    // Title, Group and Hidden are applied here only at creation. An empty
                    // evaluated string leaves the SharePoint default in place.
                    if (Title != null)
                    {
                        string title = ctx.Eval(Title);
                        if (!String.IsNullOrEmpty(title))
                        {
                            listfield.Title = title;
                        }
                    }

                    if (Group != null)
                    {
                        string group = ctx.Eval(Group);
                        if (!String.IsNullOrEmpty(group))
                        {
                            listfield.Group = group;
                        }
                    }

                    if (Hidden != null)
                    {
                        listfield.Hidden = Hidden.Value;
                    }

                    // The change flags returned by ConfigureField and SetFieldFormat are ignored
                    // here, because a new field always counts as Success.
                    ConfigureField(ctx, listfield);
                    SetFieldFormat(ctx, listfield);
                    
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug($"Added field [{listfield.InternalName}] to {listName} in the web [{web.Url}].");
                    }

                }

                if (listfield != null)
                {
                    // A true return suppresses the final Update below, so persisting any changes
                    // is then left to the hook.
                    epushed = AfterCreateField(ctx, listfield);
                    result = SetupActionResult.Create(SetupResultLevel.Success);
                }
                else
                {
                    result = SetupActionResult.Create(SetupResultLevel.NoChange);
                }

            }
            else
            {
                // Each setting below is compared with the field before it is written, so a second
                // run with the same configuration yields NoChange from this branch.
                bool changed = false;

                if (Mandatory != null)
                {
                    if (listfield.Required != Mandatory.Value)
                    {
                        listfield.Required = Mandatory.Value;
                        changed = true;
                    }
                }
                if (Hidden != null)
                {
                    if (listfield.Hidden != Hidden.Value)
                    {
                        listfield.Hidden = Hidden.Value;
                        changed = true;
                    }
                }

                if (Title != null)
                {
                    // The title is evaluated, compared and assigned inside
                    // CultureUtilityEx.RunWithWebCulture, while Group below is evaluated outside
                    // it.
                    CultureUtilityEx.RunWithWebCulture(ctx, delegate
                    {
                        string title = ctx.Eval(Title);
                        if (!String.IsNullOrEmpty(title))
                        {
                            if (listfield.Title != title)
                            {
                                listfield.Title = title;
                                changed = true;
                            }
                        }
                    });
                }

                if (Group != null)
                {
                    
                    string group = ctx.Eval(Group);
                    if (!String.IsNullOrEmpty(group))
                    {
                        if (listfield.Group != group)
                        {
                            listfield.Group = group;
                            changed = true;
                        }
                    }
                }

                // Each helper runs regardless of earlier changes. The order is lookup settings,
                // then format, then the subclass hook, whose true return here does not suppress
                // Update.
                changed |= ConfigureField(ctx, listfield);
                changed |= SetFieldFormat(ctx, listfield);
                changed |= AfterUpdateField(ctx, listfield);

                if (changed && ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug($"Updated field [{listfield.InternalName}] in {listName} in the web [{web.Url}].");
                }

                result = SetupActionResult.Create(changed ? SetupResultLevel.Success : SetupResultLevel.NoChange);

            }

            // Child actions run against the field in both branches. Their result is merged in, so
            // a change made only by a child still triggers Update.
            if (listfield != null)
            {
                result = SetupActionResult.Combine(result, ExecuteSubactionsForObject(ctx, listfield));
                if(!epushed && SetupActionResult.HasChanges(result))
                {
                    // For example, a list field with PushChanges unset calls Update(false), while
                    // a site column calls Update(true), which pushes the change to the lists that
                    // use it.
                    listfield.Update(PushChanges ?? (listfield.ParentList == null));
                }
            }

            return result;
        }

        /// <summary>
        /// Acts only on lookup fields, and only when Type is set. AllowMultipleValues becomes true
        /// exactly when Type equals "LookupMulti" in any case, so Type "Lookup" switches an
        /// existing multi-value lookup back to single.
        /// </summary>
        private bool ConfigureField(SetupContext ctx, SPField listfield)
        {
            bool changed = false;
            if (Type != null && listfield.Type == SPFieldType.Lookup)
            {
                SPFieldLookup lookup = (SPFieldLookup)listfield;

                bool allowMultiple = Type.Equals("LookupMulti", StringComparison.OrdinalIgnoreCase);
                if (lookup.AllowMultipleValues != allowMultiple)
                {
                    lookup.AllowMultipleValues = allowMultiple;
                    changed = true;
                }

                if (LookupField != null)
                {
                    string lookupField = ctx.Eval(LookupField);
                    if (lookup.LookupField != lookupField)
                    {
                        lookup.LookupField = lookupField;
                        changed = true;
                    }
                }
                else if (lookup.LookupField == null)
                {
                    // Without a configured LookupField, an unset target column defaults to ID.
                    lookup.LookupField = "ID";
                    changed = true;
                }
            }
            return changed;

        }

        /// <summary>
        /// Format is parsed case-insensitively into the enum that matches the field type: the
        /// Choice edit format, the URL display format or the DateTime display format. A word that
        /// is not a member of that enum makes Enum.Parse throw, and other field types ignore
        /// Format.
        /// </summary>
        private bool SetFieldFormat(SetupContext ctx, SPField listfield)
        {
            bool changed = false;
            if (Format != null)
            {
                string format = ctx.Eval(Format);
                if (!String.IsNullOrEmpty(format))
                {
                    SPFieldType type = listfield.Type;

                    switch (type)
                    {
                        case SPFieldType.Choice:

                            SPFieldChoice choiceField = (SPFieldChoice)listfield;
                            SPChoiceFormatType formatType = (SPChoiceFormatType)Enum.Parse(typeof(SPChoiceFormatType), format, true);

                            if (choiceField.EditFormat != formatType)
                            {
                                choiceField.EditFormat = formatType;
                                changed = true;
                            }
                            break;

                        case SPFieldType.URL:

                            SPFieldUrl urlField = (SPFieldUrl)listfield;
                            SPUrlFieldFormatType urlFormatType = (SPUrlFieldFormatType)Enum.Parse(typeof(SPUrlFieldFormatType), format, true);

                            if (urlField.DisplayFormat != urlFormatType)
                            {
                                urlField.DisplayFormat = urlFormatType;
                                changed = true;
                            }
                            break;

                        case SPFieldType.DateTime:

                            SPFieldDateTime dateTimeField = (SPFieldDateTime)listfield;
                            SPDateTimeFieldFormatType dateTimeFormatType = (SPDateTimeFieldFormatType)Enum.Parse(typeof(SPDateTimeFieldFormatType), format, true);

                            if (dateTimeField.DisplayFormat != dateTimeFormatType)
                            {
                                dateTimeField.DisplayFormat = dateTimeFormatType;
                                changed = true;
                            }
                            break;

                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// A missing field gives NoChange. Otherwise BeforeRemoveField may veto the removal, and
        /// the field is deleted by internal name; no child actions run on this path.
        /// </summary>
        SetupActionResult ProcessRemoveField(SetupContext ctx, SPFieldCollection fields)
        {
            string listName = fields.List != null ? fields.List.Title : ctx.Web.Title;
            SPWeb web = ctx.Web;

            SPField listfield = TryGetField(ctx, fields);
            
            if (listfield == null)
            {
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            bool changed;
            if(BeforeRemoveField(ctx, listfield, out changed))
            {
                // Delete field
                fields.Delete(listfield.InternalName);
                changed = true;

                if (ctx.Log.IsInfoEnabled)
                {
                    ctx.Log.Info($"Deleted field [{listfield.InternalName}] from {listName} in the web [{web.Url}].");
                }
            }

            return SetupActionResult.Create(changed);

        }


        #endregion

        #region Get fields of collection

        /// <summary>
        /// Id wins over Name, and Name is then used only in the log message. Exceptions from either
        /// lookup are swallowed, so a missing field yields null, logged at debug level for Id and
        /// at warn level for Name. With neither key set the method returns null silently, which
        /// ProcessAddField treats as a field to create.
        /// </summary>
        protected SPField TryGetField(SetupContext ctx, SPFieldCollection fields)
        {
            string listName = fields.List != null ? fields.List.Title : "WEB";
            SPWeb web = ctx.Web;
            SPField listfield = null;

            if (!Id.Equals(Guid.Empty))
            {
                try
                {
                    listfield = fields[Id];
                }
                catch { }
                if (listfield == null)
                {
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug($"Field [{Name}] by ID [{Id}] not found in [{listName}].");
                    }
                    return null;

                }
            }
            else if (Name != null)
            {
                string n = ctx.Eval(Name);
                try
                {
                    listfield = fields.GetFieldByInternalName(n);
                }
                catch { }
                if (listfield == null)
                {
                    if (ctx.Log.IsWarnEnabled)
                    {
                        ctx.Log.Warn($"Field  [{n}] not found in {listName}.");
                    }
                    return null;
                }
            }

            return listfield;
        }

        /// <summary>
        /// Performs the same search as TryGetField, but against the web's AvailableFields, which
        /// also include site columns inherited from parent webs. It supplies the existing site
        /// column that CreateFieldReference adds to a list.
        /// </summary>
        private SPField GetFieldCandidate(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SPField candidate = null;

            if (!Id.Equals(Guid.Empty))
            {
                try
                {
                    candidate = web.AvailableFields[Id];
                }
                catch { }
                if (candidate == null)
                {
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug($"Field [{Name}] by ID [{Id}] not found in the web [{web.Url}].");
                    }
                    return null;

                }
            }
            else if (Name != null)
            {
                string n = ctx.Eval(Name);
                try
                {
                    candidate = web.AvailableFields.GetFieldByInternalName(n);
                }
                catch { }
                if (candidate == null)
                {
                    if (ctx.Log.IsWarnEnabled)
                    {
                        ctx.Log.Warn($"Field [{n}] not found in the web [{web.Url}].");
                    }
                    return null;
                }
            }

            return candidate;
        }

        #endregion

        #region Create Fields

        /// <summary>
        /// The order of strategies matters: Schema beats Id, Id beats lookup, lookup beats Type,
        /// and only a list collection may fall back to referencing an existing site column. For
        /// example, Id plus LookupList goes to CreateFieldWithId, and LookupList is not used there.
        /// Null is returned when no strategy applies.
        /// </summary>
        private string CreateField(SetupContext ctx, SPFieldCollection fields)
        {
            if (Schema != null)
            {
                return CreateFieldWithXml(ctx, fields);
            }
            else if (Id != Guid.Empty)
            {
                return CreateFieldWithId(ctx, fields);
            }
            else if (LookupList != null && (Type == null || Type.Equals("Lookup", StringComparison.OrdinalIgnoreCase) || Type.Equals("LookupMulti", StringComparison.OrdinalIgnoreCase)))
            {
                return CreateFieldLookup(ctx, fields);
            }
            else if (Type != null)
            {
                return CreateFieldBasic(ctx, fields);
            }
            else if (fields.List != null)
            {
                return CreateFieldReference(ctx, fields);
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Type is parsed case-sensitively, so "Text" parses while "text" throws. Non-default
        /// options route through FieldUtility.AddFieldWithOptions instead of fields.Add.
        /// </summary>
        private string CreateFieldBasic(SetupContext ctx, SPFieldCollection fields)
        {
            string n = ctx.Eval(Name);
            SPFieldType type = (SPFieldType)Enum.Parse(typeof(SPFieldType), Type);
            SPAddFieldOptions options = GetFieldOptions(ctx);

            if (options != SPAddFieldOptions.Default)
            {
                return FieldUtility.AddFieldWithOptions(fields, n, type, Mandatory.GetValueOrDefault(false), options);
            }
            else
            {
                return fields.Add(n, type, Mandatory.GetValueOrDefault(false));
            }
        }

        private string CreateFieldLookup(SetupContext ctx, SPFieldCollection fields)
        {
            string n = ctx.Eval(Name);
            bool required = Mandatory.GetValueOrDefault(false);
            SPAddFieldOptions options = GetFieldOptions(ctx);

            Guid sourceId;
            string sourceLookup = ctx.Eval(LookupList);

            ctx.Log.Debug($"Creating lookup field for list {sourceLookup}");

            // An empty or "SELF" list reference targets the list that owns this collection, which
            // requires a list collection. Otherwise a GUID is taken as the list ID, and anything
            // else as a URL resolved against the current web; a URL that cannot be resolved throws
            // SetupException.
            if (string.IsNullOrEmpty(sourceLookup) || sourceLookup == "SELF")
            {
                sourceId = fields.List.ID;
            }
            else if (!Guid.TryParse(sourceLookup, out sourceId))
            {
                SPList list = SharePointUtility.TryGetListByUrl(ctx.Web, sourceLookup, true);
                if (list == null)
                {
                    throw new SetupException("Failed to get lookup list");
                }
                sourceId = list.ID;
            }

            Guid webId = Guid.Empty;

            // "/" selects the site's root web, and any other value must be a GUID. A value that
            // does not parse leaves webId at Guid.Empty, so AddLookup is called without a web ID.
            if (LookupWeb != null)
            {
                string sourceWeb = ctx.Eval(LookupWeb);
                if (!string.IsNullOrEmpty(sourceWeb))
                {
                    if (sourceWeb == "/")
                    {
                        webId = ctx.Site.RootWeb.ID;
                    }
                    else
                    {
                        Guid.TryParse(sourceWeb, out webId);
                    }
                }
            }
            

            if (options != SPAddFieldOptions.Default)
            {
                return FieldUtility.AddFieldWithOptions(fields, n, SPFieldType.Lookup, required, sourceId, webId, null, options);
            }
            else
            {
                if (webId != Guid.Empty)
                {
                    return fields.AddLookup(n, sourceId, webId, required);
                }
                else
                {
                    return fields.AddLookup(n, sourceId, required);
                }
            }
        }

        private string CreateFieldWithId(SetupContext ctx, SPFieldCollection fields)
        {
            Guid fieldId = Id;
            SPAddFieldOptions options = GetFieldOptions(ctx);
            string fieldName = ctx.Eval(Name);


            // Without both a name and a type, the field is copied from an existing definition with
            // the same Id found through the web. Otherwise a new field is created with that fixed
            // Id.
            if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(Type))
            {
                SPField candidate = FieldUtility.TryGetField(ctx.Web, Id);
                if (candidate == null)
                {
                    throw new SetupException(String.Format("Failed to get field {0}", Id));
                }
                if (options == SPAddFieldOptions.Default)
                {
                    return fields.Add(candidate);
                }
                else
                {
                    // AddFieldInternalNameHint makes SharePoint keep the Name from the schema as
                    // the internal name instead of deriving one from the display name.
                    return fields.AddFieldAsXml(candidate.SchemaXmlWithResourceTokens, false, options | SPAddFieldOptions.AddFieldInternalNameHint);
                }
            }
            else
            {
                // The display name falls back to the internal name when Title evaluates to null.
                string displayName = ctx.Eval(Title) ?? fieldName;
                SPFieldType type = (SPFieldType)(Enum.Parse(typeof(SPFieldType), Type));
                bool required = Mandatory.GetValueOrDefault(false);
                bool addToDefaultForm = false;
                bool addToNoCodeForms = false;
                bool addToAllContentTypes = false;
                bool hidden = false;

                SPField newField = FieldUtility.AddFieldWithId(fields, displayName, fieldName, fieldId, null, type, required, addToDefaultForm, addToNoCodeForms, addToAllContentTypes, hidden, null, options);
                return newField.InternalName;
            }
        }


        private string CreateFieldWithXml(SetupContext ctx, SPFieldCollection fields)
        {
            // The schema XML is added as evaluated, and the internal-name hint is always set so
            // the field keeps the Name given in the schema.
            string xml = ctx.Eval(Schema);
            SPAddFieldOptions options = GetFieldOptions(ctx);
            options |= SPAddFieldOptions.AddFieldInternalNameHint;
            return fields.AddFieldAsXml(xml, false, options);

        }

        /// <summary>
        /// Reached only for list collections. Adds an existing site column to the list, or returns
        /// null when none is found.
        /// </summary>
        private string CreateFieldReference(SetupContext ctx, SPFieldCollection fields)
        {
            SPField candidate = GetFieldCandidate(ctx);
            if (candidate == null)
            {
                return null;
            }

            SPAddFieldOptions options = GetFieldOptions(ctx);

            if (options != SPAddFieldOptions.Default)
            {
                return fields.AddFieldAsXml(candidate.SchemaXmlWithResourceTokens, false, options | SPAddFieldOptions.AddFieldInternalNameHint);
            }
            else
            {
                return fields.Add(candidate);
            }
        }

        /// <summary>
        /// Default options take the simpler Add or AddLookup paths. A subclass that returns other
        /// flags switches every creation strategy to its options-aware variant.
        /// </summary>
        protected virtual SPAddFieldOptions GetFieldOptions(SetupContext ctx)
        {
            return SPAddFieldOptions.Default;
        }


        #endregion

    }
}
