// The guide page: the licence gate, the price tables (on a page whose body has data-tables) and
// printing, all through window.nortalixHost, which HostBridge.js defines.
(() => {
  const $ = (id) => document.getElementById(id);
  const host = window.nortalixHost;

  function showLicense(license) {
    $('licensee').textContent = license.licensed ? `Licensed to ${license.licensee}` : '';
    $('gate-status').textContent = license.licensed ? `Licensed to ${license.licensee}.` : 'This guide is not licensed.';
    $('gate').hidden = license.licensed;
    return license.licensed && 'tables' in document.body.dataset ? host.call('tables').then(showTables) : null;
  }

  // One tab a table; its rows in tbody, the last one the price of each additional quantity.
  function showTables(tables) {
    $('tabs').replaceChildren();
    $('tables').replaceChildren();
    tables.forEach((table, index) => {
      const tab = document.createElement('button');
      tab.className = 'tab';
      tab.type = 'button';
      tab.textContent = table.name;
      const prices = document.createElement('table');
      prices.className = 'prices';
      prices.hidden = index > 0;
      const head = prices.createTHead().insertRow();
      table.columns.forEach((column) => head.appendChild(document.createElement('th')).textContent = column);
      const body = prices.createTBody();
      for (const cells of [...table.rows, table.additional]) {
        const row = body.insertRow();
        cells.forEach((cell) => row.insertCell().textContent = cell);
      }
      body.lastElementChild.className = 'addl';
      tab.addEventListener('click', () => {
        for (const other of $('tables').children) {
          other.hidden = other !== prices;
        }
      });
      $('tabs').appendChild(tab);
      $('tables').appendChild(prices);
    });
  }

  $('settings-button').addEventListener('click', () => { $('gate').hidden = !$('gate').hidden; });

  $('activate-button').addEventListener('click', () => {
    const key = $('license-text').value.trim();
    if (!key) {
      $('gate-message').textContent = 'Paste the licence text first.';
      return;
    }
    $('gate-message').textContent = '';
    host.call('activate', { key }).then(showLicense).catch((error) => { $('gate-message').textContent = error.message; });
  });

  $('print-button').addEventListener('click', () => {
    host.print().then((reply) => { $('print-message').textContent = reply.message; });
  });

  host.call('license')
    .then(showLicense)
    .catch((error) => {
      $('gate').hidden = false;
      $('gate-message').textContent = error.message;
    })
    .finally(() => requestAnimationFrame(() => {
      // Laid out: the self-test reads this, and ready lifts the splash.
      document.documentElement.dataset.ready = 'true';
      host.ready();
    }));
})();
