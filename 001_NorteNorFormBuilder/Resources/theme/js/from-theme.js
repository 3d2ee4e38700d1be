// Sends a shown form (the div "FormBuilder-{id}" that carries the submit URL in "action") when one of its
// submit buttons is clicked, then shows the answer, follows its redirect, or takes its fresh token.
document.addEventListener('click', function (e) {
    var button = e.target.closest('button, input[type="submit"]');
    var form = button && button.closest('div[id^="FormBuilder-"][action]');
    if (!form || button.type !== 'submit') return;
    e.preventDefault();
    var data = new FormData();
    form.querySelectorAll('input[name], select[name], textarea[name]').forEach(function (field) {
        if (field.type === 'file') {
            Array.prototype.forEach.call(field.files, function (file) { data.append(field.name, file); });
        } else if ((field.type !== 'checkbox' && field.type !== 'radio') || field.checked) {
            data.append(field.name, field.value);
        }
    });
    var xhr = new XMLHttpRequest();
    xhr.open('POST', form.getAttribute('action'));
    xhr.onload = function () {
        var result = JSON.parse(xhr.responseText);
        if (result.success && result.data.RedirectUrl) {
            location.href = result.data.RedirectUrl;
            return;
        }
        var token = form.querySelector('input[name^="FormValidate_Encoded"]');
        if (result.success && token) token.value = result.data.RefreshToken;
        var message = form.querySelector('.form-message') || form.appendChild(document.createElement('div'));
        message.className = 'form-message';
        message.innerHTML = result.msg;
    };
    xhr.send(data);
});
