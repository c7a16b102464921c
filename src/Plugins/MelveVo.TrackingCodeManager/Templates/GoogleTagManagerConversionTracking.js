<script>
window.dataLayer = window.dataLayer || [];
%TEMPLATE_DYNAMIC_CODE%
</script>
