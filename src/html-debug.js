// NetReporter HTML debug mode: shows the type, id and visibility condition of the node under the pointer.
document.addEventListener('DOMContentLoaded', function () {
  var label = document.createElement('div');
  label.className = 'nr-debug-label';
  document.body.appendChild(label);
  document.addEventListener('mouseover', function (e) {
    var node = e.target.closest('[data-nr-type],[data-nr-visible-if]');
    if (!node) { label.classList.remove('nr-visible'); return; }
    var lines = [];
    if (node.dataset.nrType) lines.push(node.dataset.nrType + (node.id ? ' #' + node.id : ''));
    if (node.dataset.nrVisibleIf) lines.push('visibleIf: ' + node.dataset.nrVisibleIf);
    var span = e.target.closest('[data-nr-span]');
    if (span) lines.push('span ' + span.dataset.nrSpan);
    label.textContent = lines.join('\n');
    label.classList.add('nr-visible');
  });
});
