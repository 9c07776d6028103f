/*
 * Helpers for the container log viewer and shared page globals that .NET code reaches by name:
 *   logViewer.scrollToBottom()  scrolls every .log-viewer-container to its end after new lines;
 *   isInIframe()                true when the page runs inside a frame (IframeDetectionService);
 *   toastService.show(type, title, message)
 *                               a plain fallback until the Toast component installs its own.
 */
(function () {
    window.logViewer = {
        scrollToBottom: function () {
            var boxes = document.querySelectorAll('.log-viewer-container');
            for (var i = 0; i < boxes.length; i++) {
                boxes[i].scrollTop = boxes[i].scrollHeight;
            }
        }
    };

    window.isInIframe = function () {
        try {
            return window.self !== window.top;
        } catch (e) {
            // A cross-origin parent makes window.top unreadable, which only happens inside a frame.
            return true;
        }
    };

    if (!window.toastService) {
        window.toastService = {
            show: function (type, title, message) {
                var container = document.getElementById('toast-container');
                if (!container) {
                    container = document.createElement('div');
                    container.id = 'toast-container';
                    container.className = 'toast-container position-fixed top-0 end-0 p-3';
                    container.style.zIndex = '9999';
                    document.body.appendChild(container);
                }
                var bg = { success: 'bg-success', error: 'bg-danger', warning: 'bg-warning', info: 'bg-info' }[type] || 'bg-secondary';
                var toast = document.createElement('div');
                toast.className = 'toast show';
                toast.setAttribute('role', 'alert');
                var header = document.createElement('div');
                header.className = 'toast-header text-white ' + bg;
                header.textContent = title || '';
                var body = document.createElement('div');
                body.className = 'toast-body bg-white';
                body.textContent = message || '';
                toast.appendChild(header);
                toast.appendChild(body);
                container.appendChild(toast);
                setTimeout(function () {
                    toast.classList.remove('show');
                    setTimeout(function () { toast.remove(); }, 300);
                }, 5000);
            }
        };
    }
})();
