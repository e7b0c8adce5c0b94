namespace Com.ZalnoVel.Service.EBook
{
	/// <summary>
	/// Reader display settings. BackgroundUrl holds the background color as an int.
	/// </summary>
	public class ReadConfig
	{
		/// <summary>
		/// 字体尺寸
		/// </summary>
		public int FontSize { get; set; }
		/// <summary>
		/// 字体名称
		/// </summary>
		public string FontName { get; set; }
		/// <summary>
		/// 行高
		/// </summary>
		public int LineHeight { get; set; }
		/// <summary>
		/// 背景颜色
		/// </summary>
		public int BackgroundUrl { get; set; }
	}
}
