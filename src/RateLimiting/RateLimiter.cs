/*
 * Limits each client IP to a number of requests within a sliding time window, keeping an in-memory
 * list of accepted request times for each client. RateLimitConfig parses the limit and the window
 * from strings. A single lock guards the shared dictionary, so concurrent callers see consistent
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebService.RateLimiting
{
    public class RateLimitConfig
    {
        public int MaxRequests { get; set; }
        public TimeSpan TimeWindow { get; set; }

        /// <summary>
        /// Input that can't be parsed falls back to 60 requests and 1 minute, so ("abc", "5") gives
        /// 60 requests per 5 minutes. A parsed 0 for maxRequests makes every call report the limit
        /// as exceeded.
        /// </summary>
        public RateLimitConfig(string maxRequests, string timeWindowMinutes)
        {
            this.MaxRequests = 60;
            if (Int32.TryParse(maxRequests, out int maxRequestsInt))
            {
                this.MaxRequests = maxRequestsInt;
            }

            var timeWindow = 1;
            if (Int32.TryParse(timeWindowMinutes, out int timeWindowInt))
            {
                timeWindow = timeWindowInt;
            }

            this.TimeWindow = TimeSpan.FromMinutes(timeWindow);
        }
    }

    public class RateLimiter
    {
        private Dictionary<string, List<DateTime>> _clientRequests = new Dictionary<string, List<DateTime>>();
        private readonly object _lockObject = new object();

        private readonly RateLimitConfig _rateLimitConfig;
        public RateLimiter(RateLimitConfig rateLimitConfig)
        {
            this._rateLimitConfig = rateLimitConfig;
        }

        public bool IsRateLimitExceeded(string clientIp)
        {
            lock (_lockObject)
            {
                if (!_clientRequests.ContainsKey(clientIp))
                {
                    // Clients with no request inside the time window are dropped.
                    foreach (var client in _clientRequests.Where(c => c.Value.All(x => x < DateTime.UtcNow - this._rateLimitConfig.TimeWindow)).ToList())
                        _clientRequests.Remove(client.Key);
                    // The sweep runs only when an unseen IP arrives. A client with an empty list
                    // also matches All and is removed.
                    _clientRequests[clientIp] = new List<DateTime>();
                }

                var requests = _clientRequests[clientIp];

                // Remove expired requests outside the time window
                var now = DateTime.UtcNow;
                // A stamp exactly one window old is kept: with a 1-minute window, a 10:00:00 stamp
                // still counts at 10:01:00 and is dropped just after.
                requests.RemoveAll(x => x < now - this._rateLimitConfig.TimeWindow);

                // Check if the client has exceeded the allowed requests
                if (requests.Count >= this._rateLimitConfig.MaxRequests)
                {
                    // Refused calls are not recorded. With 3 per minute and accepts at 0s, 10s and
                    // 20s, a call at 30s is refused and one just after 60s is accepted.
                    return true; // Rate limit exceeded
                }

                // Add current request timestamp
                requests.Add(now);

                return false;
            }
        }
    }
}
