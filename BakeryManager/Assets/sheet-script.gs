// Bakery Manager: copies of orders saved while the bakery's server is down.
// In the Google Sheet: Extensions → Apps Script, paste this over the code there and save, then
// Deploy → New deployment → Web app, execute as Me, access Anyone. Paste the web app address in
// Bakery Manager's Settings → Data and save.
var KEY = '__KEY__';
var PAYEE_COLUMN = 4, DATE_COLUMN = 3, TIME_COLUMN = 18;

function doPost(e) {
  var body = JSON.parse(e.postData.contents);
  if (body.key !== KEY || body.action !== 'append') return reply({ ok: false, error: 'Not allowed' });
  var book = SpreadsheetApp.getActiveSpreadsheet();
  var sheet = book.getSheetByName(body.month);
  if (!sheet) {
    sheet = book.insertSheet(body.month);
    sheet.appendRow(body.header);
    // Dates and times come as the sheet's day numbers: shown as the Excel export shows them
    sheet.getRange(2, DATE_COLUMN, sheet.getMaxRows() - 1).setNumberFormat('d-mmm-yyyy');
    sheet.getRange(2, TIME_COLUMN, sheet.getMaxRows() - 1).setNumberFormat('h:mm AM/PM');
  }
  sheet.appendRow(body.values.map(function (v) { return v === null ? '' : v; }));
  var row = sheet.getLastRow();
  if (body.color) sheet.getRange(row, PAYEE_COLUMN).setBackground(body.color);
  return reply({ ok: true, row: row });
}

function reply(result) {
  return ContentService.createTextOutput(JSON.stringify(result)).setMimeType(ContentService.MimeType.JSON);
}
