namespace MireVel
{
	public static class KeyHelper
	{
		public static string Format(Guid? mireVelId, Guid id, Guid lobId)
		{
			// Falls back to id only when mireVelId is null; a non-null empty mireVelId is
			// still rejected below.
			Guid idOrMireVelId = (mireVelId ?? id);
			if (idOrMireVelId == Guid.Empty)
			{
				throw new ArgumentException("mireVelId must be unique if id is empty");
			}

			// Key shape is "{id}/{lobId}", both in the default Guid "D" format.
			return $"{idOrMireVelId}/{lobId}";
		}
	}
}
