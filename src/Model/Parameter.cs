/*
 * Holds the recognition settings as plain properties. It has a parameterless constructor and
 * public settable properties, so SingleOrDefault can fill it from a row by matching column names
 * in any case. Columns that are missing or NULL leave the default values: zero, false or null.
 */
namespace Scan.Model
{
    /// <summary>
    /// Recognition parameters, as held by the Parameter table and copied into each Template row.
    /// </summary>
    public class Parameter
    {
        public int Id { get; set; }
        public int BoardWidthOffset { get; set; }
        public int BoardHeightOffset { get; set; }
        public int PointLocateMinGray { get; set; }
        public decimal PointSearchMinSquareRatio { get; set; }
        public decimal PointSearchMaxSquareRatio { get; set; }
        public int PicLocateMinGray { get; set; }
        public decimal PicLocateMinMatch { get; set; }
        public int RegThresholdValue { get; set; }
        public decimal RegRatio { get; set; }
        public int SingleMaxDiff { get; set; }
        public int MultiMaxDiff { get; set; }
        public decimal PaperSizeZoomRatio { get; set; }
        public int MaxPaperCount { get; set; }
        public int Dpi { get; set; }
        public string ColorSetting { get; set; }
        public bool AutoStudentInfo { get; set; }
    }
}
