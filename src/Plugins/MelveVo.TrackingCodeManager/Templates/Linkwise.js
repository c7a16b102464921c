<script async src="https://go.linkwi.se/delivery/js/tl.js"></script>
<script>
window.lw=window.lw||function(){(lw.q=lw.q||[]).push(arguments)};
lw.l=+new Date;
lw("setProgram", "%MerchantId%");
lw("setDecimal", ".");
</script>
%TEMPLATE_DYNAMIC_CODE%
