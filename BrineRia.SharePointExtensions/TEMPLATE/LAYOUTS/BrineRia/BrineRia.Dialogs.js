// Client side of the BrineRia dialogs (QueryBuilderPage, FieldValueDialogPage): opening the field value dialog and
// handing a dialog's value back to the page that opened it (SharePoint's dialog frame, or the opener window).
function OpenFieldValueDialog(columnsId, valueId, webUrl, list) {
    var columns = document.getElementById(columnsId), box = document.getElementById(valueId);
    if (window.event) window.event.preventDefault();
    window.BrineRiaDialogResult = function (value) { box.value = value; };
    window.open(webUrl.replace(/\/$/, '') + '/_layouts/15/BrineRia/FieldValueDialogPage.aspx?List=' + encodeURIComponent(list)
        + '&field=' + encodeURIComponent(columns.value) + '&value=' + encodeURIComponent(box.value), '_blank', 'width=500,height=400');
}

function HandleOkClicked(value) {
    if (value === undefined) {
        value = { query: document.querySelector('[id$=qbQuery]').value, view: document.querySelector('[id$=qbView]').value };
    }
    if (window.frameElement && window.frameElement.commitPopup) {
        window.frameElement.commitPopup(value);
    } else if (window.opener && window.opener.BrineRiaDialogResult) {
        window.opener.BrineRiaDialogResult(value);
        window.close();
    }
}
