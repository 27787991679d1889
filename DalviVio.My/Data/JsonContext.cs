using System.Collections.Generic;

namespace DalviVio.My.Data
{
	/// <summary>
	/// JSON shape of a process context, as ContextHelper writes and reads it. Unset values stay
	/// null so that NullValueHandling.Ignore leaves them out.
	/// </summary>
	public class JsonContext
	{
		public List<JsonParameter> parameters = new List<JsonParameter>();
		public string replyToUrl;
		public int? processInstanceId;
		public int? activityInstanceId;
	}

	/// <summary>
	/// JSON shape of one context parameter; only the value of its dataType is set.
	/// </summary>
	public class JsonParameter
	{
		public string name;
		public string dataType;
		public string direction;
		public string textValue;
		public double? numericValue;
		public string dateTimeValue;
		public JsonFileParameter fileValue;
	}

	/// <summary>
	/// JSON shape of a FILE parameter's value; url is a file:// URL.
	/// </summary>
	public class JsonFileParameter
	{
		public string name;
		public long? size;
		public string contentType;
		public string description;
		public string updatedAt;
		public string url;
	}
}
