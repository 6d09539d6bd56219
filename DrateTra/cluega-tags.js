// Stand-in for Tags Cluega (Public), the public tags script the product ships inside itself, which
// this repository does not have: it only marks the page. CluegaTags sends it twice on each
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
