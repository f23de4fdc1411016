using System.Collections.Generic;

namespace NorleRio
{
	public class TList<T> : List<T>
	{
	}
}
