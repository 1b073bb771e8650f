/*
 * Holds settings shared by parameter sets; the constructor sets verbose level 5 and a default
 * event log source.
 */
namespace psadumpagent
{
	public class CommonParameters
	{
		public int m_verboseLevel;
		public string m_notificationEMail;
		public string m_notificationFromEMail;
		public string m_notificationSubject;
		public string m_eventLogSource;

		public CommonParameters()
		{
			m_verboseLevel = 5;
			m_eventLogSource = "Zalnotor BU";
		}
	}
}
