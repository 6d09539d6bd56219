// Tags Cluega (Public), the script DrateTra ships inside itself. CluegaTags sends it twice on each
// connection, as a script for every new document and once into the page already open, so a
// second run in the same document does nothing. It leaves its mark on the page, which a personal
// script (window.__beanCluegaLoc) can build on.
(function () {
    if (window.__beanCluegaTags) return;
    window.__beanCluegaTags = { mode: 'public', since: Date.now() };
    function mark() { document.documentElement.setAttribute('data-bean-tags', 'public'); }
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', mark);
    else mark();
})();
