/*
 * dnsCheck.resolve(host) tests, from the user's own browser, whether a host name of the LAN
 * domain resolves and answers. The browser has no DNS API, so it requests the host's /health over
 * the page's scheme without CORS: any answer counts as resolved; a quick failure is reported as
 * not_found (the name did not resolve), a timeout as network. It resolves to
 * { resolved, resolvedIp, errorType, error }, the shape DnsSetup deserializes; resolvedIp stays
 * null because the browser does not reveal the address.
 */
(function () {
    var TIMEOUT_MS = 6000;
    var QUICK_FAILURE_MS = 2500;

    window.dnsCheck = {
        resolve: async function (host) {
            if (!host) {
                return { resolved: false, resolvedIp: null, errorType: 'not_found', error: 'No host name given.' };
            }
            var controller = typeof AbortController !== 'undefined' ? new AbortController() : null;
            var timer = setTimeout(function () { if (controller) controller.abort(); }, TIMEOUT_MS);
            var started = Date.now();
            try {
                var url = window.location.protocol + '//' + host + '/health?dnscheck=' + started;
                await fetch(url, { mode: 'no-cors', cache: 'no-store', signal: controller ? controller.signal : undefined });
                return { resolved: true, resolvedIp: null, errorType: null, error: null };
            } catch (e) {
                var elapsed = Date.now() - started;
                if ((e && e.name === 'AbortError') || elapsed >= TIMEOUT_MS) {
                    return { resolved: false, resolvedIp: null, errorType: 'network', error: 'Timed out after ' + TIMEOUT_MS + ' ms.' };
                }
                if (elapsed < QUICK_FAILURE_MS) {
                    return { resolved: false, resolvedIp: null, errorType: 'not_found', error: (e && e.message) || 'Name not resolved.' };
                }
                return { resolved: false, resolvedIp: null, errorType: 'network', error: (e && e.message) || 'Request failed.' };
            } finally {
                clearTimeout(timer);
            }
        }
    };
})();
