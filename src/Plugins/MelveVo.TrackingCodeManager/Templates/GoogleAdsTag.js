<script async src="https://www.googletagmanager.com/gtag/js?id={GOOGLEID}"></script>
<script>
window.dataLayer = window.dataLayer || [];
function gtag(){dataLayer.push(arguments);}
gtag('js', new Date());
gtag('config', '{GOOGLEID}');
%TEMPLATE_DYNAMIC_CODE%
</script>
