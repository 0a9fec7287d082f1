/*
 * Tells the SDK how to present and load the plugin. It supplies a fixed Guid, which SearchPlugin's
 * PluginProperty attribute reaches through this type, along with a display name, an empty
 * description, no default configuration, single-instance mode and one application id.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk.Plugin;

namespace SmartSearch.Plugin.Server;

class SearchPluginDescriptor : PluginDescriptor
{
    public static Guid PluginId { get; } = new("3B6C8FBF-5E92-F620-9718-1FA125275333");
    public override string Description
    {
        get { return ""; }
    }

    public override string Name
    {
        get { return "Torvonix Plugin"; }
    }

    public override Guid PluginGuid
    {
        get { return PluginId; }
    }

    public override string? SpecificDefaultConfig
    {
        get { return null; }
    }

    public override bool IsSingleInstance
    {
        get { return true; }
    }

    public override List<string> ApplicationId
    {
        get { return new List<string> { "YOUR_APPLICATION_ID" }; }
    }
}
