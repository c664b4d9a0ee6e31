// Neighbor Basket's page script, sent by WebPage into the game's web UI. It adds its own elements to
// the page and writes no text of its own: every label comes from what the plug-in sends. Buttons post
// "slmod|neighborbasket|<command>" back through the Vuplex bridge.
(function () {
  if (window.__slneighborbasket) return;
  var setupOf = {}, stationOf = null, appOf = null, place = 'storage', filter = 'wants', search = '';

  function post(command) {
    if (window.vuplex) window.vuplex.postMessage('slmod|neighborbasket|' + command);
  }

  // Fills "{0}", "{1}" ... of a label with the values given.
  function say(text) {
    var values = Array.prototype.slice.call(arguments, 1);
    return String(text || '').replace(/\{(\d+)\}/g, function (all, index) { return values[index]; });
  }

  function make(tag, className, text) {
    var element = document.createElement(tag);
    if (className) element.className = className;
    if (text !== undefined && text !== null) element.textContent = text;
    return element;
  }

  function button(label, title, onClick) {
    var element = make('button', 'nb-button', label);
    if (title) element.title = title;
    element.addEventListener('click', onClick);
    return element;
  }

  function panel(id) {
    var old = document.getElementById(id);
    if (old) old.remove();
    var element = make('div', 'nb-panel');
    element.id = id;
    document.body.appendChild(element);
    return element;
  }

  function close(id) {
    var element = document.getElementById(id);
    if (element) element.remove();
  }

  var style = make('style');
  style.textContent = [
    '.nb-bar{position:fixed;right:12px;bottom:12px;z-index:9000;display:flex;gap:6px;font:13px sans-serif}',
    '.nb-panel{position:fixed;left:50%;top:50%;transform:translate(-50%,-50%);z-index:9001;width:860px;max-height:88vh;overflow:auto;',
    'background:#1d1f22;color:#e6e2d8;font:13px sans-serif;border:1px solid #555;border-radius:6px;padding:12px;box-shadow:0 4px 24px #000a}',
    '.nb-button{background:#3a3d42;color:#e6e2d8;border:1px solid #666;border-radius:4px;padding:4px 10px;cursor:pointer;font:inherit}',
    '.nb-button:hover{background:#4a4e55}.nb-button.nb-on{background:#5a6b3a}',
    '.nb-head{display:flex;justify-content:space-between;align-items:center;margin-bottom:8px}.nb-title{font-size:16px;font-weight:bold}',
    '.nb-row{display:flex;gap:8px;padding:2px 0}.nb-label{color:#a9a59b;min-width:140px}.nb-warn{color:#e0b050}.nb-bad{color:#e05050}',
    '.nb-cols{display:flex;gap:16px;margin-top:8px}.nb-col{flex:1}',
    '.nb-grid{position:relative;background:#2a2c30;border:1px solid #555;margin:6px 0}',
    '.nb-cell{position:absolute;border:1px solid #34373c;box-sizing:border-box}',
    '.nb-item{position:absolute;background:#47505c;border:1px solid #8a9bb0;box-sizing:border-box;font-size:11px;overflow:hidden;cursor:pointer;padding:2px}',
    '.nb-item:hover{background:#5b6777}.nb-planned{outline:2px dashed #9fc060}',
    '.nb-buttons{display:flex;flex-wrap:wrap;gap:6px;margin:8px 0}.nb-tabs{display:flex;flex-wrap:wrap;gap:4px;margin:4px 0}',
    '.nb-list{max-height:380px;overflow:auto}.nb-entry{display:flex;justify-content:space-between;gap:8px;padding:4px;border-bottom:1px solid #333;cursor:pointer}',
    '.nb-entry:hover{background:#2e3136}.nb-entry.nb-no{opacity:.45;cursor:default}.nb-tag{color:#9fc060;font-size:11px;margin-left:6px}',
    '.nb-gain{color:#a9a59b;font-size:11px}.nb-hint{color:#8d897f;font-size:11px;margin:4px 0}',
    '.nb-search{width:100%;box-sizing:border-box;background:#2a2c30;color:inherit;border:1px solid #555;padding:4px;margin:4px 0}',
    '.nb-day{font-weight:bold;margin-top:10px}.nb-note{color:#9fc060;font-size:11px}',
    '#nb-hud{position:fixed;left:12px;top:12px;z-index:8999;color:#e6e2d8;font:13px sans-serif;background:#1d1f22cc;padding:4px 8px;border-radius:4px}',
    '#nb-hud .nb-more{display:none;margin-top:4px}#nb-hud:hover .nb-more{display:block}',
  ].join('');
  document.head.appendChild(style);

  // The bar with the station button and the app tile, labelled by the last setup.
  function setup(options) {
    setupOf = options || {};
    var bar = document.getElementById('nb-bar');
    if (bar) bar.remove();
    bar = make('div', 'nb-bar');
    bar.id = 'nb-bar';
    bar.appendChild(button(setupOf.stationLabel, null, function () { post('station|new'); }));
    if (setupOf.app) bar.appendChild(button(setupOf.appLabel, null, function () { post('app|new'); }));
    document.body.appendChild(bar);
    if (stationOf) drawStation();
  }

  function rows(into, list) {
    (list || []).forEach(function (row) {
      var line = make('div', 'nb-row');
      line.appendChild(make('span', 'nb-label', row.label));
      line.appendChild(make('span', row.tone ? 'nb-' + row.tone : '', row.value));
      if (row.tier) line.appendChild(make('span', 'nb-label', row.tier));
      into.appendChild(line);
    });
  }

  function station(payload) {
    stationOf = payload || null;
    if (!stationOf) { close('nb-station'); return; }
    appOf = null;
    close('nb-app');
    drawStation();
  }

  function drawStation() {
    var data = stationOf, labels = data.labels || {}, root = panel('nb-station');
    var head = make('div', 'nb-head');
    head.appendChild(make('span', 'nb-title', labels.title + (data.day ? ' · ' + data.day : '')));
    head.appendChild(button(labels.game, null, function () { station(false); }));
    root.appendChild(head);
    rows(root, data.rows);

    var columns = make('div', 'nb-cols'), left = make('div', 'nb-col'), right = make('div', 'nb-col');
    columns.appendChild(left);
    columns.appendChild(right);
    root.appendChild(columns);
    drawBasket(left, data, labels);
    drawItems(right, data, labels);
  }

  function drawBasket(into, data, labels) {
    var size = 44, used = 0, picked = {};
    (data.picks || []).forEach(function (pick) { picked[pick.id] = pick; });
    (data.basket || []).forEach(function (item) { used += item.w * item.h; });
    into.appendChild(make('div', 'nb-title', labels.basket));
    into.appendChild(make('div', 'nb-hint', say(labels.cells, used, data.cols * data.gridRows)));
    var grid = make('div', 'nb-grid');
    grid.style.width = data.cols * size + 'px';
    grid.style.height = data.gridRows * size + 'px';
    for (var y = 0; y < data.gridRows; y++) {
      for (var x = 0; x < data.cols; x++) {
        var cell = make('div', 'nb-cell');
        cell.style.cssText = 'left:' + x * size + 'px;top:' + y * size + 'px;width:' + size + 'px;height:' + size + 'px';
        grid.appendChild(cell);
      }
    }
    (data.basket || []).forEach(function (item) {
      var piece = make('div', 'nb-item', item.n + (item.q > 1 ? ' x' + item.q : ''));
      piece.style.cssText = 'left:' + item.x * size + 'px;top:' + item.y * size + 'px;width:' + item.w * size + 'px;height:' + item.h * size + 'px';
      piece.title = item.n;
      piece.addEventListener('click', function () { post('take|' + item.id); });
      grid.appendChild(piece);
    });
    (data.picks || []).forEach(function (pick) {
      var ghost = make('div', 'nb-cell nb-planned');
      ghost.style.cssText = 'left:' + pick.x * size + 'px;top:' + pick.y * size + 'px;width:' + size + 'px;height:' + size + 'px';
      grid.appendChild(ghost);
    });
    into.appendChild(grid);
    into.appendChild(make('div', 'nb-hint', labels.takeHint));

    var weight = make('div', 'nb-row');
    weight.appendChild(make('span', 'nb-label', labels.weight));
    weight.appendChild(make('span', '', data.max > 0
      ? data.used + ' / ' + data.max + ' · ' + say(labels.kgFree, Math.round((data.max - data.used) * 10) / 10)
      : String(data.used)));
    into.appendChild(weight);
    if (data.away) into.appendChild(make('div', 'nb-warn', labels.away));
    if (data.plan) into.appendChild(make('div', 'nb-hint', data.plan));
    if (data.gain > 0) into.appendChild(make('div', 'nb-note', say(labels.ifSent, data.gain)));

    var buttons = make('div', 'nb-buttons');
    if (setupOf.fill && !data.away) {
      buttons.appendChild(button(labels.fill, labels.fillTitle, function (event) { post(event.shiftKey ? 'fillmax' : 'fill'); }));
    }
    if (setupOf.putAway && !data.away && (data.basket || []).length) {
      buttons.appendChild(button(labels.putAway, labels.putAwayTitle, function () { post('putaway'); }));
    }
    if (setupOf.callBack && data.away) {
      buttons.appendChild(button(labels.callBack, labels.callBackTitle, function () { post('callback'); }));
    }
    if ((data.basket || []).length) {
      buttons.appendChild(button(labels.toBag, labels.toBagTitle, function () { post('takeall'); }));
    }
    if ((data.basket || []).some(function (item) { return item.br; })) {
      buttons.appendChild(button(labels.breakDown, labels.breakDownTitle, function () { post('breakdown'); }));
    }
    into.appendChild(buttons);
  }

  function drawItems(into, data, labels) {
    var picked = {};
    (data.picks || []).forEach(function (pick) { picked[pick.id] = pick; });
    into.appendChild(make('div', 'nb-title', labels.takeFrom));
    into.appendChild(make('div', 'nb-hint', labels.takeFromSub));

    var places = make('div', 'nb-tabs');
    function tab(into, label, value, current, choose) {
      var element = button(label, null, function () { choose(value); drawStation(); });
      if (value === current) element.className += ' nb-on';
      into.appendChild(element);
    }
    tab(places, labels.allStorage, 'storage', place, function (value) { place = value; });
    (data.places || []).forEach(function (spot) {
      if (spot.id !== data.bag) tab(places, spot.name, spot.id, place, function (value) { place = value; });
    });
    tab(places, labels.bag, data.bag, place, function (value) { place = value; });
    into.appendChild(places);

    var filters = make('div', 'nb-tabs');
    tab(filters, labels.sheWants, 'wants', filter, function (value) { filter = value; });
    tab(filters, labels.everything, 'all', filter, function (value) { filter = value; });
    into.appendChild(filters);

    var field = make('input', 'nb-search');
    field.placeholder = labels.search;
    field.value = search;
    field.addEventListener('focus', function () { post('focus|1'); });
    field.addEventListener('blur', function () { post('focus|0'); });
    field.addEventListener('input', function () { search = field.value; drawList(list, data, labels, picked); });
    into.appendChild(field);

    var list = make('div', 'nb-list');
    into.appendChild(list);
    drawList(list, data, labels, picked);
    into.appendChild(make('div', 'nb-hint', labels.addHint));
  }

  function drawList(list, data, labels, picked) {
    list.textContent = '';
    var needle = search.trim().toLowerCase();
    var shown = (data.items || []).filter(function (item) {
      var here = place === 'storage' ? item.owner !== data.bag : item.owner === place;
      return here && (filter === 'all' || item.wanted) && (!needle || String(item.n).toLowerCase().indexOf(needle) >= 0);
    });
    if (!shown.length) {
      list.appendChild(make('div', 'nb-hint', filter === 'wants' ? labels.nothingWanted : labels.nothing));
      return;
    }
    shown.forEach(function (item) {
      var entry = make('div', 'nb-entry' + (item.no ? ' nb-no' : '') + (picked[item.id] ? ' nb-planned' : ''));
      var name = make('span', '', item.n + ' x' + item.q);
      if (item.wanted) name.appendChild(make('span', 'nb-tag', labels.wanted));
      entry.appendChild(name);
      if (item.g1 !== undefined) {
        entry.appendChild(make('span', 'nb-gain', item.q > 1 ? say(labels.each, item.g1, item.gs, item.q) : say(labels.one, item.g1)));
      }
      if (!item.no) {
        entry.addEventListener('click', function (event) { post('add|' + item.id + '|' + (event.shiftKey ? 'all' : 'one')); });
      }
      list.appendChild(entry);
    });
  }

  function app(payload) {
    appOf = payload || null;
    if (!appOf) { close('nb-app'); return; }
    var root = panel('nb-app');
    var head = make('div', 'nb-head');
    head.appendChild(make('span', 'nb-title', appOf.title));
    head.appendChild(button(appOf.back, null, function () { app(null); }));
    root.appendChild(head);
    rows(root, appOf.rows);
    if (!(appOf.days || []).length) root.appendChild(make('div', 'nb-hint', appOf.empty));
    (appOf.days || []).forEach(function (day) {
      root.appendChild(make('div', 'nb-day', day.label));
      day.entries.forEach(function (entry) {
        var line = make('div', 'nb-row');
        line.appendChild(make('span', 'nb-label', entry.time + ' ' + entry.label));
        line.appendChild(make('span', '', entry.text));
        if (entry.note) line.appendChild(make('span', 'nb-note', entry.note));
        root.appendChild(line);
      });
    });
  }

  function hud(payload) {
    var root = document.getElementById('nb-hud');
    if (root) root.remove();
    if (!payload) return;
    root = make('div');
    root.id = 'nb-hud';
    var more = make('div', 'nb-more');
    if (payload.text) {
      var lead = make('div', payload.tone === 'bad' ? 'nb-bad' : 'nb-warn', payload.text);
      if (payload.more) lead.appendChild(make('span', 'nb-label', ' ' + payload.more));
      root.appendChild(lead);
      more.appendChild(make('div', 'nb-title', payload.title));
      (payload.all || []).forEach(function (warning) {
        more.appendChild(make('div', warning.tone === 'bad' ? 'nb-bad' : 'nb-warn', warning.text));
      });
    }
    if (payload.basket) {
      root.appendChild(make('div', '', payload.basket.text));
      more.appendChild(make('div', 'nb-title', payload.basket.title));
      (payload.basket.items || []).forEach(function (item) { more.appendChild(make('div', '', item)); });
    }
    root.appendChild(more);
    document.body.appendChild(root);
  }

  // Asks again for what is open, so it shows what a command just changed.
  function status() {
    if (stationOf) post('station');
    if (appOf) post('app');
  }

  window.__slneighborbasket = { setup: setup, status: status, station: station, app: app, hud: hud };
  if (window.vuplex) post('ready');
  else window.addEventListener('vuplexready', function () { post('ready'); });
})();
