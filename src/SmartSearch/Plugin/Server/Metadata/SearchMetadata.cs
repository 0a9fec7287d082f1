/*
 * One search hit. FillDataRow reads sourceId, beginTime, endTime, triggerTime, box and objData
 * from it to build a report row.
 */
using System;
using System.Collections.Generic;
using System.Windows;


namespace SmartSearch.Plugin.Server.Metadata;

public class SearchMetadata
{
    public List<Point> pathPoints = new List<Point>();
    public Guid sourceId;
    public ObjectData objData;
    public long updateTime;
    public Rect box = Rect.Empty;
    public DateTime triggerTime;
    public bool setTriggerTime;
    public DateTime beginTime;
    public DateTime endTime;
}
