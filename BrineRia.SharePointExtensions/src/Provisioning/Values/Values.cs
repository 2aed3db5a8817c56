/*
 * Defines the catalogue of value sources the provisioning engine evaluates against a SetupContext.
 * Each sealed class carries a SetupValue name equal to the name it passes to its base, and
 * overrides GetValue or ProcessValue. Leaf values return constants, random data, context or
 * parameter lookups, SharePoint property bags, resource strings or web and list ids.
 * SingleValueSequence subclasses transform the string form of an inner result. NestableValue and
 * CompositeValue subclasses evaluate child values, caching one, selecting one by index, or
 * rebinding the context to another web first. The oldValue argument is threaded through every call
 * so OriginalValue can hand back the value being replaced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Policy;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
  [SetupValue("Random")]
  public sealed class RandomValue : BaseValue
  {
    /// <summary>
    /// Both bounds are optional; GetValue picks which Random overload to call from which of them
    /// are set.
    /// </summary>
    private int? minimum;
    private int? maximum;

    /// <summary>
    /// Kept per instance so repeated evaluations of this value draw successive numbers from one
    /// generator instead of a new one per call.
    /// </summary>
    private Random random = new Random();

    public RandomValue() : base("Random") { }

    /// <summary>
    /// Sets only the upper bound, so GetValue returns a number from 0 up to but excluding max.
    /// </summary>
    internal RandomValue(int max)
      : this()
    {
      this.Maximum = max;
    }
    [Browsable(true)]
    public int? Minimum
    {
      get { return this.minimum; }
      set { this.minimum = value; }
    }
    [Browsable(true)]
    public int? Maximum
    {
      get { return this.maximum; }
      set { this.maximum = value; }
    }

    /// <summary>
    /// With both bounds the lower is inclusive and the upper exclusive, so Minimum 5 and Maximum 10
    /// gives 5 to 9. With only Maximum the range is 0 to Maximum-1. With neither, any non-negative
    /// int below Int32.MaxValue comes back. Random.Next throws ArgumentOutOfRangeException when
    /// Minimum exceeds Maximum or Maximum is negative.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      if (Minimum.HasValue)
      {
        // A lower bound without an upper one is treated as a configuration error rather than
        // defaulting to Int32.MaxValue.
        if (Maximum == null)
          throw new SetupConfigurationException("Missing Maximum Value for random");

        return this.random.Next(Minimum.Value, Maximum.Value);
      }
      else if (Maximum.HasValue)
        return this.random.Next(Maximum.Value);
      else
        return this.random.Next();
    }

    public override string ToString()
    {
      return String.Format("Random: {0}-{1}", Minimum, Maximum);
    }
  }

  [SetupValue("RandomDouble")]
  public sealed class RandomDoubleValue : BaseValue
  {
    /// <summary>
    /// Optional scale; when null the result stays in the NextDouble range of 0 inclusive to 1
    /// exclusive.
    /// </summary>
    private double? factor;

    private Random random = new Random();

    public RandomDoubleValue() : base("RandomDouble") { }

    [Browsable(true)]
    public double? Factor
    {
      get { return this.factor; }
      set { this.factor = value; }
    }

    /// <summary>
    /// NextDouble is in [0,1), so a Factor of 100 gives a value in [0,100) and a negative Factor
    /// mirrors the range below zero.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      double val = random.NextDouble();
      if (Factor != null)
        val *= Factor.Value;

      return val;
    }

    public override string ToString()
    {
      return String.Format("RandomDouble: *{0}", Factor);
    }
  }
  
  [SetupValue("RandomString")]
  public sealed class RandomStringValue : BaseValue
  {
    /// <summary>
    /// Handed unchanged to the password generator; an unset Length is 0.
    /// </summary>
    private int length;

    public RandomStringValue() : base("RandomString") { }

    [Browsable(true)]
    public int Length
    {
      get { return this.length; }
      set { this.length = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Common.Security.RandomPasswordGenerator.Generate(Length);
    }
  }

  [SetupValue("Guid")]
  public sealed class NewGuidValue : BaseValue
  {
    public NewGuidValue() : base("Guid") { }

    /// <summary>
    /// A new Guid is produced on every evaluation, so two references to this value differ unless a
    /// CacheValue holds the first result.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Guid.NewGuid();
    }
  }

  [DefaultProperty("Key")]
  [SetupValue("Parameter")]
  public sealed class ParameterValue : BaseValue
  {
    internal const string ResourceKeyPrefix = "$SetupParameter:";

    private string key;

    public ParameterValue() : base("Parameter") { }

    internal ParameterValue(string key)
      : this()
    {
      this.key = key;
    }

    [Browsable(true)]
    public string Key
    {
      get { return key; }
      set { key = value; }
    }

    /// <summary>
    /// Parameters are read from the outermost context, so a lookup from a nested context sees the
    /// same parameter set. When the top context has no entry for Key, the definition's declared
    /// default is used, evaluated against the current context rather than the top one.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      SetupContext top = context.GetTopContext();
      Assert.NotNull(top, "Top Context missing");

      object value;
      if (!top.TryGetValue(Key, out value))
      {
        SetupDefinition def = top.Definition;
        value = def.Parameters.GetDefaultValue(context, Key);
      }

      return value;
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Parameter[");
      builder.Append(Key);
      builder.Append("]");

      return builder.ToString();
    }
  }

  [DefaultProperty("Key")]
  [SetupValue("Context")]
  public sealed class ContextValue : BaseValue
  {
    internal const string ResourceKeyPrefix = "$SetupContext:";

    private string key;

    public ContextValue() : base("Context") { }

    internal ContextValue(string key)
      : this()
    {
      this.key = key;
    }

    [Browsable(true)]
    public string Key
    {
      get { return key; }
      set { key = value; }
    }

    /// <summary>
    /// Delegates entirely to the context indexer, so the lookup rules and the result for a missing
    /// Key are those of SetupContext.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      return context[Key];
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Context[");
      builder.Append(Key);
      builder.Append("]");

      return builder.ToString();
    }
  }

  [SetupValue("Cache")]
  [DefaultProperty("Key")]
  public sealed class CacheValue : NestableValue
  {
    private string scope;
    private string key;

    public CacheValue() : base("Cache") { }

    [Browsable(true)]
    public string Scope
    {
      get { return scope; }
      set { scope = value; }
    }
    [Browsable(true)]
    public string Key
    {
      get { return key; }
      set { key = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Without a Key the slot name comes from this instance's hash code, so only this CacheValue
      // object reads it back. Two CacheValues with the same explicit Key and Scope share one slot.
      string key = Key ?? ("__CACHE" + GetHashCode());
      // The entry is read from and written to the context returned for Scope, so the cached value
      // lives as long as that context keeps it.
      SetupContext ctx = context.GetScopeContext(Scope);
      object val = ctx[key];

      // A stored null counts as a miss, so when every child yields null the children are evaluated
      // again on the next call.
      if (val == null)
      {
        // Children are tried in order and the first non-null result wins. They run against the
        // original context, not the scope context.
        foreach (IValue v in Values)
        {
          val = v.GetValue(context, oldValue);
          if (val != null)
            break;
        }

        ctx[key] = val;
      }

      return val;
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Cache[");
      builder.Append(Key);
      builder.Append("]");

      return builder.ToString();
    }
  }

  [SetupValue("DataColumn")]
  [DefaultProperty("Key")]
  public sealed class ContextDataColumnValue : BaseValue
  {
    private string key;
    private string column;

    public ContextDataColumnValue() : base("DataColumn") { }

    [Browsable(true)]
    public string Key
    {
      get { return key; }
      set { key = value; }
    }

    [Browsable(true)]
    public string Column
    {
      get { return column; }
      set { column = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Anything under Key that is not a DataRow, including a missing entry, gives null rather
      // than an error. Column must name a column of that row, or the DataRow indexer throws.
      DataRow value = context[Key] as DataRow;
      if (value == null)
        return null;

      return value[Column];
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Context[");
      builder.Append(Key);
      builder.Append("]");

      return builder.ToString();
    }
  }

  [SetupValue("ObjectProperty")]
  [DefaultProperty("Property")]
  public sealed class ObjectPropertyValue : BaseValue
  {
    private string propertyName;
    public ObjectPropertyValue() : base("ObjectProperty") { }

    [Browsable(true)]
    public string Property
    {
      get { return propertyName; }
      set { propertyName = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Reads from the context's current subobject and returns null when there is none.
      object content = context.Subobject;
      if (content == null)
        return null;

      // The property is resolved by name through a descriptor lookup on the subobject's runtime
      // type.
      return Common.Utils.ReflectionUtils.GetValueByDescriptor(content, Property);
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("Object[");
      builder.Append(Property);
      builder.Append("]");

      return builder.ToString();
    }
  }

  [SetupValue("Eval")]
  [DefaultProperty("Pattern")]
  public sealed class EvalValue : BaseValue
  {
    private string pattern;

    public EvalValue() : base("Eval") { }

    [Browsable(true)]
    public string Pattern
    {
      get { return pattern; }
      set { pattern = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Pattern is passed unchanged to the context's evaluator; its syntax and result type are
      // those of SetupContext.Eval.
      return context.Eval(Pattern);
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("=");
      builder.Append(Pattern);

      return builder.ToString();
    }
  }

  [SetupValue("Original")]
  public sealed class OriginalValue : BaseValue
  {
    public OriginalValue() : base("Original") { }

    /// <summary>
    /// Returns whatever the caller passes as the value being replaced, letting a definition keep
    /// the existing value or feed it into a sequence.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      return oldValue;
    }

    public override string ToString()
    {
      return Name;
    }
  }

  [SetupValue("String")]
  [DefaultProperty("Value")]
  public sealed class StringValue : BaseValue
  {
    private string value;

    public StringValue() : base("String") { }

    internal StringValue(string value)
      : this()
    {
      this.Value = value;
    }

    [Browsable(true)]
    public string Value
    {
      get { return this.value; }
      set { this.value = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Value;
    }

    public override string ToString()
    {
      return Value;
    }
  }

  [SetupValue("Integer")]
  [DefaultProperty("Value")]
  public sealed class IntegerValue : BaseValue
  {
    private int value;

    public IntegerValue() : base("Integer") { }

    internal IntegerValue(int value)
      : this()
    {
      this.Value = value;
    }

    [Browsable(true)]
    public int Value
    {
      get { return value; }
      set { this.value = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Value;
    }
    
    public override string ToString()
    {
      return Value.ToString();
    }
  }
  
  [SetupValue("Double")]
  [DefaultProperty("Value")]
  public sealed class DoubleValue : BaseValue
  {
    private double value;

    public DoubleValue() : base("Double") { }

    internal DoubleValue(double value)
      : this()
    {
      this.Value = value;
    }

    [Browsable(true)]
    public double Value
    {
      get { return value; }
      set { this.value = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Value;
    }

    public override string ToString()
    {
      return Value.ToString();
    }
  }

  [SetupValue("Date")]
  [DefaultProperty("Value")]
  public sealed class DateValue : BaseValue
  {
    private DateTime value;

    public DateValue() : base("Date") { }

    internal DateValue(DateTime value)
      : this()
    {
      this.Value = value;
    }

    [Browsable(true)]
    public DateTime Value
    {
      get { return value; }
      set { this.value = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Value;
    }

    public override string ToString()
    {
      return Value.ToString();
    }
  }
  
  [SetupValue("Bool")]
  [DefaultProperty("Value")]
  public sealed class BooleanValue : BaseValue
  {
    private bool value;

    public BooleanValue() : base("Bool") { }

    internal BooleanValue(bool value)
      : this()
    {
      this.Value = value;
    }

    [Browsable(true)]
    public bool Value
    {
      get { return value; }
      set { this.value = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return Value;
    }
    
    public override string ToString()
    {
      return Value.ToString();
    }
  }

  [SetupValue("True")]
  public sealed class TrueValue : BaseValue
  {
    public TrueValue() : base("True") { }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return true;
    }
    
    public override string ToString()
    {
      return true.ToString();
    }
  }

  [SetupValue("False")]
  public sealed class FalseValue : BaseValue
  {
    public FalseValue() : base("False") { }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      return false;
    }
    
    public override string ToString()
    {
      return false.ToString();
    }
  }

  [DefaultProperty("Property")]
  [SetupValue("FarmProperty")]
  public sealed class FarmPropertyValue : BaseValue
  {
    private string propertyName;

    public FarmPropertyValue() : base("FarmProperty") { }

    [Browsable(true)]
    public string Property
    {
      get
      {
        return this.propertyName;
      }
      set
      {
        this.propertyName = value;
      }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Reads the local farm's persisted property bag, which is a Hashtable, so an absent key
      // yields null.
      SPFarm farm = SPFarm.Local;
      return farm.Properties[this.Property];
    }
  }

  [DefaultProperty("Property")]
  [SetupValue("WebApplicationProperty")]
  public sealed class WebApplicationPropertyValue : BaseValue
  {
    private string propertyName;

    public WebApplicationPropertyValue() : base("WebApplicationProperty") { }

    [Browsable(true)]
    public string Property
    {
      get
      {
        return this.propertyName;
      }
      set
      {
        this.propertyName = value;
      }
    }
    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Uses the web application of the context's site collection, whichever web in it is current.
      SPWebApplication webApp = context.Site.WebApplication;
      return webApp.Properties[this.Property];
    }
  }

  [DefaultProperty("Property")]
  [SetupValue("RootWebProperty")]
  public sealed class RootWebPropertyValue : BaseValue
  {
    private string propertyName;
    private bool inherit;

    public RootWebPropertyValue() : base("RootWebProperty") { }

    [Browsable(true)]
    public string Property
    {
      get
      {
        return this.propertyName;
      }
      set
      {
        this.propertyName = value;
      }
    }
    [Browsable(true)]
    public bool Inherit
    {
      get
      {
        return this.inherit;
      }
      set
      {
        this.inherit = value;
      }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Reads from the site collection's root web, whatever web the context is on. Inherit is
      // passed through to PropertyUtility.
      return PropertyUtility.GetProperty(context.Site.RootWeb, Property, Inherit);
    }
  }

  /// <summary>
  /// Here the default property is PropertyName, unlike the other property-bag values, which use
  /// Property.
  /// </summary>
  [DefaultProperty("PropertyName")]
  [SetupValue("WebProperty")]
  public sealed class WebPropertyValue : BaseValue
  {
    private string propertyName;
    private bool inherit;

    public WebPropertyValue() : base("WebProperty") { }

    [Browsable(true)]
    public string PropertyName
    {
      get
      {
        return this.propertyName;
      }
      set
      {
        this.propertyName = value;
      }
    }

    [Browsable(true)]
    public bool Inherit
    {
      get
      {
        return this.inherit;
      }
      set
      {
        this.inherit = value;
      }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Reads from the context's current web, in contrast to RootWebPropertyValue.
      return PropertyUtility.GetProperty(context.Web, PropertyName, Inherit);
    }
  }

  [SetupValue("Template")]
  public sealed class PlaceHolderValue : SingleValueSequence, IDynamicProperties
  {
    /// <summary>
    /// Named inner values for the template, filled through IDynamicProperties.SetValue. Keys are
    /// case-sensitive here but matched case-insensitively when placeholders are filled.
    /// </summary>
    private Dictionary<string, object> dict = new Dictionary<string, object>();

    public PlaceHolderValue() : base("Template") { }

    /// <summary>
    /// The inner sequence result is turned into a string before placeholders in it are filled.
    /// </summary>
    protected override object ProcessValue(SetupContext context, object value)
    {
      return Replace(context, value.ToString());
    }

    private string Replace(SetupContext ctx, string content)
    {
      if (String.IsNullOrEmpty(content))
        return content;

      // if there is a getting exception, just don't add to the cache
      Dictionary<string, string> valueCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // Each named value is evaluated once per call, before any matching, even if the text never
      // uses it. A value that throws is logged and left out, so its placeholder becomes empty. Two
      // keys that differ only by case make Add throw for the second, which is handled the same
      // way.
      foreach (var item in dict)
      {
        try
        {
          String modified = CommonUtility.GetValue<String>(ctx, item.Value);
          valueCache.Add(item.Key, modified);

        }
        catch (Exception e)
        {
          ctx.Log.Warn("Failed to get value", e);
        }
      }

      var match = new MatchEvaluator(
        delegate(Match x)
        {
          // Example: content "Site <** Title **> ready" with Title evaluating to "Sales" gives
          // "Site Sales ready". An unknown name, or one whose value failed, gives "Site  ready".
          String key = x.Groups["property"].Value;
          if (String.IsNullOrEmpty(key))
            return String.Empty;

          // Trimming lets authors pad the name inside the markers with spaces.
          key = key.Trim();
          String value;
          if (valueCache.TryGetValue(key, out value))
            return value;

          return String.Empty;
        });

      // Matches "<**", then one or more characters other than an asterisk, then "**>".
      // ExplicitCapture still keeps the named property group.
      return Regex.Replace(content, @"<\*\*(?'property'[^*]+)\*\*>", match, RegexOptions.ExplicitCapture);
    }

    #region IDynamicProperties Members

  /// <summary>
  /// A later SetValue with the same key replaces the earlier value.
  /// </summary>
  void IDynamicProperties.SetValue(string key, object val)
  {
    this.dict[key] = val;
  }

  #endregion
}

  [SetupValue("HtmlEncode")]
  public sealed class HtmlEncodeValue : SingleValueSequence
  {
    private bool allowSimple;

    public HtmlEncodeValue() : base("HtmlEncode") { }

    [Browsable(true)]
    public bool AllowSimple
    {
      get { return this.allowSimple; }
      set { this.allowSimple = value; }
    }

    protected override object ProcessValue(SetupContext context, object value)
    {
      // Works on the string form of the inner result.
      string content = value.ToString();

      // AllowSimple uses SharePoint's encoder that keeps simple text formatting; otherwise the
      // whole string is HTML-encoded.
      if (AllowSimple)
        content = SPHttpUtility.HtmlEncodeAllowSimpleTextFormatting(content);
      else
        content = SPEncode.HtmlEncode(content);

      return content;
    }
  }

  [SetupValue("UrlEncode")]
  public sealed class UrlEncodeValue : SingleValueSequence
  {
    public UrlEncodeValue() : base("UrlEncode") { }

    protected override object ProcessValue(SetupContext context, object value)
    {
      string content = value.ToString();

      content = SPEncode.UrlEncode(content);

      return content;
    }
  }

  [SetupValue("HtmlAsText")]
  public sealed class HtmlAsTextValue : SingleValueSequence
  {
    private int length;

    public HtmlAsTextValue() : base("HtmlAsText") { }

    [Browsable(true)]
    public int Length
    {
      get { return this.length; }
      set { this.length = value; }
    }

    protected override object ProcessValue(SetupContext context, object value)
    {
      string content = value.ToString();

      // A Length of 0 or less means no limit, which is expressed by passing Int32.MaxValue.
      content = SPHttpUtility.ConvertSimpleHtmlToText(content, Length > 0 ? Length : Int32.MaxValue);

      return content;
    }
  }

  [SetupValue("Replace")]
  public sealed class ReplaceValue : SingleValueSequence
  {
    private string search;
    private string replace;

    public ReplaceValue() : base("Replace") { }

    [Browsable(true)]
    public string Search
    {
      get { return this.search; }
      set { this.search = value; }
    }
    [Browsable(true)]
    public string Replace
    {
      get { return this.replace; }
      set { this.replace = value; }
    }

    protected override object ProcessValue(SetupContext context, object value)
    {
      string content = value.ToString();

      // String.Replace swaps every occurrence, ordinal and case-sensitive. For example, Search "-"
      // with Replace "_" turns "a-b-c" into "a_b_c".
      content = content.Replace(Search, Replace);

      return content;
    }
  }

  [SetupValue("Match")]
  public sealed class MatchValue : SingleValueSequence
  {
    private string pattern;
    private string replace;
    private bool ignoreCase;

    private Regex regex;

    public MatchValue() : base("Match") { }

    [Browsable(true)]
    public string Pattern
    {
      get { return this.pattern; }
      set { this.pattern = value; }
    }
    [Browsable(true)]
    public string Replace
    {
      get { return this.replace; }
      set { this.replace = value; }
    }
    [Browsable(true)]
    public bool IgnoreCase
    {
      get { return this.ignoreCase; }
      set { this.ignoreCase = value; }
    }

    /// <summary>
    /// Replace follows .NET substitution syntax. For example, Pattern "(\d+)" with Replace "[$1]"
    /// turns "v12" into "v[12]".
    /// </summary>
    protected override object ProcessValue(SetupContext context, object value)
    {
      string content = value.ToString();

      Regex regex = GetRegex(context);
      content = regex.Replace(content, Replace);

      return content;
    }

    /// <summary>
    /// The regex is built on first use and reused afterwards. Changes to Pattern or IgnoreCase made
    /// after that call do not affect it. Singleline lets "." match newlines.
    /// </summary>
    private Regex GetRegex(SetupContext context)
    {
      if (regex == null)
      {
        RegexOptions option = RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        if (IgnoreCase)
          option |= RegexOptions.IgnoreCase;

        regex = new Regex(Pattern, option);
      }

      return regex;
    }
  }

  [DefaultProperty("ResourceKey")]
  [SetupValue("SetupResource")]
  public sealed class ScriptResourceValue : BaseValue
  {
    internal const string ResourceKeyPrefix = "$SetupResources:";

    private string resourceKey;
    private string culture;

    public ScriptResourceValue() : base("SetupResource") { }

    internal ScriptResourceValue(string resourceKey)
      : this()
    {
      this.resourceKey = resourceKey;
    }

    [Browsable(true)]
    public string ResourceKey
    {
      get { return this.resourceKey; }
      set { this.resourceKey = value; }
    }
    [Browsable(true)]
    public string Culture
    {
      get { return this.culture; }
      set { this.culture = value; }
    }

    /// <summary>
    /// The culture comes from the context, with Culture as an optional override.
    /// </summary>
    protected override object GetValue(SetupContext context, object oldValue)
    {
      CultureInfo culture = context.GetCurrentCulture(Culture);
      string key = ResourceKey;

      // With no resource set on the definition, the key itself is returned, so the raw key shows
      // in the output.
      if (context.Definition.Resources == null)
      {
        return key;
      }

      string result = context.Definition.Resources.GetString(key, culture);

      context.Log.Debug(string.Format("Resource {0}: {1}", key, result));

      return result;
    }
  }

  [DefaultProperty("ResourceKey")]
  [SetupValue("SPResource")]
  public sealed class SharePointResourceValue : BaseValue
  {
    internal const string ResourceKeyPrefix = "$SPResources:";

    private string resourceKey;
    private string resourceFile;
    private string culture;

    public SharePointResourceValue() : base("SPResource") { }

    /// <summary>
    /// Accepts a "File,Key" form and uses StringUtility.Split2Parts to split it into ResourceFile
    /// and ResourceKey. Without a comma the whole text is the key and ResourceFile stays null.
    /// </summary>
    internal SharePointResourceValue(string resourceKey)
      : this()
    {
      this.ResourceKey = resourceKey;

      string resFile, resCode;
      if (resourceKey.IndexOf(',') >= 0 && StringUtility.Split2Parts(resourceKey, ",", out resFile, out resCode))
      {
        this.ResourceFile = resFile;
        this.ResourceKey = resCode;
      }
    }

    [Browsable(true)]
    public string ResourceKey
    {
      get { return this.resourceKey; }
      set { this.resourceKey = value; }
    }
    [Browsable(true)]
    public string ResourceFile
    {
      get { return this.resourceFile; }
      set { this.resourceFile = value; }
    }
    [Browsable(true)]
    public string Culture
    {
      get { return this.culture; }
      set { this.culture = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      CultureInfo culture = context.GetCurrentCulture(Culture);
      string file = ResourceFile;
      string key = ResourceKey;

      // A comma in ResourceKey at evaluation time is split the same way, and the file part
      // replaces ResourceFile for this call.
      if (key.IndexOf(',') >= 0)
        StringUtility.Split2Parts(key, ",", out file, out key);

      string value = null;

      // With no file, the key is looked up in SharePoint's built-in resources for the culture.
      // With a file, the key is given the "$Resources:" prefix if it lacks it, so file "core" and
      // key "SiteTitle" look up "$Resources:SiteTitle" in core using the culture's LCID.
      if (file == null)
      {
        value = SPResource.GetString(culture, key);
      }
      else
      {
        if (!key.StartsWith("$Resources:"))
          key = "$Resources:" + key;

        value = SPUtility.GetLocalizedString(key, file, (uint)culture.LCID);
      }

      return value;
    }
  }

  [SetupValue("WebId")]
  public sealed class WebIdValue : BaseValue
  {
    private string format;

    public WebIdValue() : base("WebId") { }

    [Browsable(true)]
    public string Format
    {
      get { return this.format; }
      set { this.format = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      Guid value = context.Web.ID;

      // A null Format returns the Guid object itself. Otherwise Guid.ToString formats it, where
      // "N" gives 32 hex digits without hyphens and "B" wraps the value in braces.
      if (Format == null)
        return value;

      return value.ToString(Format);
    }
  }

  [SetupValue("ListId")]
  public sealed class ListIdValue : BaseValue
  {
    private string url;
    private string format;

    public ListIdValue() : base("ListId") { }

    [Browsable(true)]
    public string Url
    {
      get { return this.url; }
      set { this.url = value; }
    }
    [Browsable(true)]
    public string Format
    {
      get { return this.format; }
      set { this.format = value; }
    }
    
    protected override object GetValue(SetupContext context, object oldValue)
    {
      SPList list;

      // assume the context is list
      if (Url == null)
        list = context.GetSubobject<SPList>();

      // try by url
      else
        list = SharePointUtility.TryGetListByUrl(context.Web, Url, true);

      // When no list is found by either route, the result is null rather than an error.
      if (list == null)
        return null;

      Guid value = list.ID;
      if (Format == null)
        return value;

      return value.ToString(Format);
    }
  }

  [SetupValue("Select")]
  [DefaultProperty("Index")]
  public sealed class SelectInArrayValue : NestableValue
  {
    private SetupProperty index;

    public SelectInArrayValue() : base("Select") { }

    // index
    [Browsable(true)]
    public SetupProperty Index
    {
      get { return index; }
      set { this.index = value; }
    }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Index is evaluated on every call, so it can come from parameters or context data. An index
      // at or beyond Values.Count, or a null Values, gives null.
      int ind = context.Eval<int>(this.Index);

      object result = null;
      if (this.Values != null && ind < this.Values.Count)
      {
        IValue val = this.Values[ind];
        // Only the selected child is evaluated; the others never run.
        result = val.GetValue(context, oldValue);
      }

      return result;
    }
  }

  [SetupValue("RootWeb")]
  public sealed class RootWebValue : CompositeValue
  {
    public RootWebValue() : base("RootWeb") { }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      SPWeb web = context.Web;
      object val = null;

      // On the root web the current context is reused. Otherwise a new SetupContext is built
      // around the current one but bound to the root web, and the inner values are evaluated
      // against it.
      if (web.IsRootWeb)
      {
        val = GetInnerValue(context, oldValue);
      }
      else
      {
        SetupContext root = new SetupContext(context, web.Site.RootWeb);
        val = GetInnerValue(root, oldValue);
      }

      return val;
    }
  }

  [SetupValue("ParentWeb")]
  public sealed class ParentWebValue : CompositeValue
  {
    public ParentWebValue() : base("ParentWeb") { }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      SPWeb web = context.Web;
      object val = null;

      // The root web has no parent, so there the inner values are evaluated against the root web
      // itself.
      if (web.IsRootWeb)
      {
        val = GetInnerValue(context, oldValue);
      }
      else
      {
        // The parent context is the current one, bound to the current web's parent web.
        SetupContext parent = new SetupContext(context, web.ParentWeb);
        val = GetInnerValue(parent, oldValue);
      }

      return val;
    }
  }

  [SetupValue("WebName")]
  public sealed class WebNameValue : BaseValue
  {
    public WebNameValue() : base("WebName") { }

    protected override object GetValue(SetupContext context, object oldValue)
    {
      // Returns the name of the context's current web.
      return context.Web.Name;
    }
  }
}
