/*
 * Lazily gets the mail provider from MailProviderProxy on first request and caches it in a static
 * field for later calls.
 */
using PSA.mailmng;

namespace psadumpagent
{
    public static class MailProvider
    {
        private static IMailProvider m_provider = null;

        public static IMailProvider getProvider()
        {
            if (m_provider == null)
            {
                m_provider = MailProviderProxy.MailProviderProxy.getMailProvider();
            }
            return m_provider;
        }
    }
}
