<script type="text/javascript" src="//dynamic.criteo.com/js/ld/ld.js?a=%MerchantId%" async="true"></script>
<script type="text/javascript">
window.criteo_q = window.criteo_q || [];
window.criteo_q.push(
{ event: "setAccount", account: %MerchantId% },
%TEMPLATE_DYNAMIC_CODE%
);
</script>
