(function () {
  var bridge = window.chrome && window.chrome.webview;
  var field = function (id) { return document.getElementById(id); };
  var preview = document.querySelector('[data-testid="live-qr-preview"]');
  var pill = document.querySelector('[data-testid="bottom-scanguard-pill"]');
  var canvas = document.createElement('canvas');
  var pending = {};
  var nextId = 1;
  var projectName = null;

  document.querySelector('.hyper-shell').setAttribute('data-platform', bridge ? 'desktop' : 'web');
  qrcode.stringToBytes = qrcode.stringToBytesFuncs['UTF-8'];

  function status(text) {
    field('status').textContent = text;
  }

  function makeQr(text) {
    try {
      var qr = qrcode(0, 'M');
      qr.addData(text);
      qr.make();
      return qr;
    } catch (e) {
      return null;
    }
  }

  function render() {
    var text = field('content').value;
    var fg = field('foreground').value;
    var bg = field('background').value;
    var qr = text ? makeQr(text) : null;
    var count = qr ? qr.getModuleCount() : 0;
    var size = count + 8;
    var scale = 8;
    var rects = [];
    var ctx = canvas.getContext('2d');
    canvas.width = canvas.height = size * scale;
    ctx.fillStyle = bg;
    ctx.fillRect(0, 0, canvas.width, canvas.height);
    ctx.fillStyle = fg;
    for (var row = 0; row < count; row++) {
      for (var col = 0; col < count; col++) {
        if (qr.isDark(row, col)) {
          rects.push('<rect x="' + (col + 4) + '" y="' + (row + 4) + '" width="1" height="1"/>');
          ctx.fillRect((col + 4) * scale, (row + 4) * scale, scale, scale);
        }
      }
    }
    preview.innerHTML = '<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 ' + size + ' ' + size + '" shape-rendering="crispEdges">' +
      '<path d="M0 0h' + size + 'v' + size + 'H0z" fill="' + bg + '"/><g fill="' + fg + '">' + rects.join('') + '</g></svg>';
    var image = ctx.getImageData(0, 0, canvas.width, canvas.height);
    var read = qr && jsQR(image.data, image.width, image.height, { inversionAttempts: 'dontInvert' });
    pill.textContent = read && read.data === text ? 'ScanGuard PASS' : 'ScanGuard FAIL';
  }

  function call(action, fields) {
    return new Promise(function (resolve) {
      var id = String(nextId++);
      pending[id] = resolve;
      bridge.postMessage(Object.assign({ id: id, action: action }, fields));
    });
  }

  function load(name, text) {
    var project = null;
    try {
      project = JSON.parse(text);
    } catch (e) {
    }
    if (!project || typeof project.content !== 'string') {
      status(name + ' is not a FROST QR project');
      return;
    }
    field('content').value = project.content;
    ['foreground', 'background'].forEach(function (id) {
      if (typeof project[id] === 'string') {
        field(id).value = project[id];
      }
    });
    projectName = name;
    render();
    status('Opened ' + name);
  }

  function saved(result) {
    status(result.ok ? 'Saved ' + result.path : result.cancelled ? 'Save cancelled' : 'Save failed: ' + result.error);
  }

  function base64(text) {
    return btoa(unescape(encodeURIComponent(text)));
  }

  field('export-png').onclick = function () {
    call('saveBinaryFile', { fileName: 'frost-qr-hyper.png', base64Data: canvas.toDataURL('image/png').split(',')[1] }).then(saved);
  };
  field('save-project').onclick = function () {
    var project = { content: field('content').value, foreground: field('foreground').value, background: field('background').value };
    call('saveBinaryFile', { fileName: projectName || 'project.frostqr', base64Data: base64(JSON.stringify(project)) }).then(saved);
  };
  field('open-project').onclick = function () {
    call('openFrostQrDialog', {}).then(function (result) {
      if (result) {
        load(result.name, result.content);
      } else {
        status('Open cancelled');
      }
    });
  };
  field('copy-svg').onclick = function () {
    call('copyText', { text: preview.innerHTML }).then(function () {
      status('SVG copied to the clipboard');
    });
  };
  ['content', 'foreground', 'background'].forEach(function (id) {
    field(id).addEventListener('input', render);
  });

  render();
  if (bridge) {
    bridge.addEventListener('message', function (e) {
      var message = e.data;
      if (message && message.type === 'response' && pending[message.id]) {
        pending[message.id](message.result);
        delete pending[message.id];
      } else if (message && message.action === 'external-file-open') {
        load(message.name, message.content);
      }
    });
    bridge.postMessage({ action: 'consumePendingFrostQr' });
  }
})();
